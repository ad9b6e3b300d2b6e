using System;
using System.Threading.Tasks;
using SelveNor.RestApi;

namespace SelveNor.FileSystem.FTAWrappers
{
    public class FTARemoteDiskTrackScannerOnePass
    {
        public IRemoteDiskAPI RemoteDisk { get; } = new RemoteDiskParser();

        public Task<IRemoteFileHandler> StartUploadAsync(RemoteFileInfo fileInfo) => throw new NotImplementedException();

        public Task<IRemoteFileHandler> StartDownloadAsync(RemoteFileInfo fileInfo) => throw new NotImplementedException();
    }
}
