using System;
using System.Threading.Tasks;
using SelveNor.FileSystem;
using SelveNor.SyncProcessor;

namespace SelveNor.RestApi
{
    public class RemoteDiskParser : IRemoteDiskAPI
    {
        public string ShareId { get; private set; }

        public string ConnectionHashInfo => throw new NotImplementedException();

        public void SetConnectionConfig(RemoteDiskConnectionInfo connectionInfo)
        {
            ShareId = connectionInfo.RemoteDiskInfo.ShareId;
        }

        public Task<RemoteFolderInfo> GetRootFolderInfoAsync() => throw new NotImplementedException();
        public Task<RemoteFolderInfo> GetFolderInfoAsync(string folderId) => throw new NotImplementedException();
        public Task<RemoteFolderInfo> CreateFolderAsync(string parentFolderId, string name) => throw new NotImplementedException();
        public Task RenameFolderAsync(string folderId, string newName) => throw new NotImplementedException();
        public Task MoveFolderAsync(string folderId, string newParentFolderId) => throw new NotImplementedException();
        public Task DeleteFolderAsync(string folderId, bool permanent) => throw new NotImplementedException();
        public Task RenameFileAsync(string folderId, string fileId, string newName) => throw new NotImplementedException();
        public Task DeleteFileAsync(string folderId, string fileId, bool permanent) => throw new NotImplementedException();
        public Task<RemoteDiskLogEntry[]> GetRemoteDiskLogEntriesAsync(string lastId) => throw new NotImplementedException();
        public Task<string> CreateShareAsync(string name, int retries) => throw new NotImplementedException();
        public Task DeleteShareAsync(string shareId) => throw new NotImplementedException();
        public Task PurgeSharesAsync(string shareId) => throw new NotImplementedException();
    }
}
