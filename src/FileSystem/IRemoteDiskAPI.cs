using System.Threading.Tasks;
using SelveNor.SyncProcessor;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A server share's folders and files.
    /// </summary>
    public interface IRemoteDiskAPI
    {
        void SetConnectionConfig(RemoteDiskConnectionInfo connectionInfo);

        /// <summary>
        /// Tells which server and share the connection is for; a sync's saved state is only used
        /// with the same one.
        /// </summary>
        string ConnectionHashInfo { get; }

        Task<RemoteFolderInfo> GetRootFolderInfoAsync();

        /// <summary>
        /// The folder with its subfolders and files; null when there is no such folder.
        /// </summary>
        Task<RemoteFolderInfo> GetFolderInfoAsync(string folderId);

        Task<RemoteFolderInfo> CreateFolderAsync(string parentFolderId, string name);

        Task RenameFolderAsync(string folderId, string newName);

        Task MoveFolderAsync(string folderId, string newParentFolderId);

        Task DeleteFolderAsync(string folderId, bool permanent);

        Task RenameFileAsync(string folderId, string fileId, string newName);

        Task DeleteFileAsync(string folderId, string fileId, bool permanent);

        /// <summary>
        /// The change log entries after the entry lastId (or after a yyyyMMdd date).
        /// </summary>
        Task<RemoteDiskLogEntry[]> GetRemoteDiskLogEntriesAsync(string lastId);
    }
}
