using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// The server side of a sync: its API and file transfers.
    /// </summary>
    public interface ISyncWorkerScanner
    {
        IRemoteDiskAPI RemoteAPI { get; }

        Task<IRemoteFileHandler> StartUploadAsync(RemoteFileInfo fileInfo);

        Task<IRemoteFileHandler> StartDownloadAsync(RemoteFileInfo fileInfo);
    }
}
