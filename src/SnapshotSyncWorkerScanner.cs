/*
 * Hands remote disk access, upload starts and download starts on to one one-pass scanner that each
 * instance creates for itself.
 */
using SelveNor.FileSystem;
using System.Threading.Tasks;
using SelveNor.FileSystem.FTAWrappers;

namespace SelveNor
{
    public class SnapshotSyncWorkerScanner : ISyncWorkerScanner
    {
        private readonly FTARemoteDiskTrackScannerOnePass scanner = new FTARemoteDiskTrackScannerOnePass();

        /// <summary>
        /// Returns that scanner's remote disk, so direct API calls and transfers go through the
        /// same scanner.
        /// </summary>
        public IRemoteDiskAPI RemoteAPI => scanner.RemoteDisk;

        public Task<IRemoteFileHandler> StartUploadAsync(RemoteFileInfo fileInfo)
        {
            return scanner.StartUploadAsync(fileInfo);
        }

        public Task<IRemoteFileHandler> StartDownloadAsync(RemoteFileInfo fileInfo)
        {
            return scanner.StartDownloadAsync(fileInfo);
        }
    }
}
