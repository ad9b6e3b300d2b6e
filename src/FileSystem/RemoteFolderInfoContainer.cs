using System.Collections.Generic;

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
            throw new System.NotImplementedException();
        }

        public bool RemoveConfirmedSubfolder(RemoteMoniker moniker)
        {
            throw new System.NotImplementedException();
        }
    }
}
