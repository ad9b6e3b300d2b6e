using System;

namespace SelveNor.FileSystem
{
    public class LocalFolderInfoProvider : ILocalFolderInfoProvider
    {
        public static void Register(IClassFactory factory)
        {
            factory.Register<ILocalFolderInfoProvider, LocalFolderInfoProvider>();
        }

        public RemoteFolderInfoContainer GetRemoteFolderInfo(ISyncLocalFolderInfo folder) => throw new NotImplementedException();

        public RemoteFolderInfo ReadRemoteFolderInfo(ISyncLocalFolderInfo folder) => throw new NotImplementedException();

        public void Save(RemoteFolderInfoContainer container) => throw new NotImplementedException();

        public string ServerFolderName(ISyncLocalFolderInfo folder) => throw new NotImplementedException();

        public IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo folder, RemoteFolderInfo remoteFolder) => throw new NotImplementedException();

        public IUpdateFileWorker CreateUpdateFileWorker(ISyncLocalFileInfo file) => throw new NotImplementedException();

        public IFileWriter CreateFileWriter(ISyncLocalFileInfo file) => throw new NotImplementedException();

        public void Move(ISyncLocalFileInfo file, ISyncLocalFolderInfo newFolder) => throw new NotImplementedException();

        public bool Rename(ISyncLocalFileInfo file, string newName) => throw new NotImplementedException();
    }
}
