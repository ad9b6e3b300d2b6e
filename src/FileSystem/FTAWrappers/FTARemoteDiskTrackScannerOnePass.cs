using System.Threading.Tasks;
using SelveNor.RestApi;

namespace SelveNor.FileSystem.FTAWrappers
{
    /// <summary>
    /// The share's API and the transfers of its files.
    /// </summary>
    public class FTARemoteDiskTrackScannerOnePass
    {
        private readonly RemoteDiskParser parser = new RemoteDiskParser();

        public IRemoteDiskAPI RemoteDisk => parser;

        /// <summary>
        /// Opens an upload on the server: a new version of fileInfo, or a new file of its name
        /// when it has no server file.
        /// </summary>
        public async Task<IRemoteFileHandler> StartUploadAsync(RemoteFileInfo fileInfo)
        {
            return new RemoteFileHandler(parser, fileInfo.Id, await parser.StartUploadAsync(fileInfo));
        }

        public Task<IRemoteFileHandler> StartDownloadAsync(RemoteFileInfo fileInfo)
        {
            return Task.FromResult<IRemoteFileHandler>(new RemoteFileHandler(parser, fileInfo.Id, null));
        }
    }
}
