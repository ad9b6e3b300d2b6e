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

        public RemoteFileInfo CloneWithName(string name)
        {
            var clone = (RemoteFileInfo)MemberwiseClone();
            clone.Moniker = new RemoteMoniker { Id = Id, Name = name };
            return clone;
        }
    }
}
