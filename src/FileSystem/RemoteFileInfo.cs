using System;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A server file.
    /// </summary>
    public class RemoteFileInfo
    {
        public RemoteMoniker Moniker { get; set; }

        public string Id => Moniker?.Id;

        public string Name => Moniker?.Name;

        public string FolderId { get; set; }

        public bool IsDeleted { get; set; }

        public long Size { get; set; }

        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// SHA-256 of the content, lowercase hex.
        /// </summary>
        public string Checksum { get; set; }

        public RemoteFileInfo CloneWithName(string name)
        {
            var clone = (RemoteFileInfo)MemberwiseClone();
            clone.Moniker = new RemoteMoniker { Id = Id, Name = name };
            return clone;
        }

        /// <summary>
        /// Stands for a server file that is not there (any more): a local file of that name goes
        /// up as a new file of the folder.
        /// </summary>
        public static RemoteFileInfo Missing(string name, string folderId)
        {
            return new RemoteFileInfo { Moniker = new RemoteMoniker { Name = name }, FolderId = folderId, IsDeleted = true };
        }
    }
}
