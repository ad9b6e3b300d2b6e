using System;
using System.Collections.Generic;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A server folder, with its subfolders and files when they were asked for.
    /// </summary>
    public class RemoteFolderInfo
    {
        /// <summary>
        /// Null for a local folder not bound to the server yet.
        /// </summary>
        public RemoteMoniker Moniker { get; set; }

        public string Id => Moniker?.Id;

        public string Name => Moniker?.Name;

        public string ParentFolderId { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime? UpdatedAt { get; set; }

        public List<RemoteFolderInfo> Folders { get; set; }

        public List<RemoteFileInfo> Files { get; set; }

        public RemoteFolderInfo CloneWithoutChildren()
        {
            return new RemoteFolderInfo
            {
                Moniker = Moniker == null ? null : new RemoteMoniker { Id = Moniker.Id, Name = Moniker.Name },
                ParentFolderId = ParentFolderId,
                IsDeleted = IsDeleted,
                UpdatedAt = UpdatedAt,
            };
        }

        public void UpdateName(string name)
        {
            Moniker ??= new RemoteMoniker();
            Moniker.Name = name;
        }
    }
}
