using System.Collections.Generic;
using System.Linq;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A local folder's stored server binding and the subfolders confirmed on the server.
    /// </summary>
    public class RemoteFolderInfoContainer
    {
        public string FolderPath { get; set; }

        public RemoteFolderInfo RemoteFolderInfo { get; set; }

        public List<RemoteMoniker> ConfirmedSubfolders { get; set; }

        public bool HasConfirmedSubfolder(RemoteMoniker moniker)
        {
            return ConfirmedSubfolders.Any(m => m.Id == moniker?.Id);
        }

        /// <summary>
        /// Replaces the list, so a loop over the old one may go on.
        /// </summary>
        public bool RemoveConfirmedSubfolder(RemoteMoniker moniker)
        {
            var count = ConfirmedSubfolders.Count;
            ConfirmedSubfolders = ConfirmedSubfolders.Where(m => m.Id != moniker?.Id).ToList();
            return ConfirmedSubfolders.Count < count;
        }
    }
}
