using System;

namespace SelveNor.FileSystem
{
    public class SyncLocalFolderInfo : ISyncLocalFolderInfo
    {
        public string Name => throw new NotImplementedException();
        public string FolderPath => throw new NotImplementedException();
        public bool Exists => throw new NotImplementedException();
        public RemoteFolderInfo RemoteFolder { get; set; }
        public void Create() => throw new NotImplementedException();
        public void Refresh() => throw new NotImplementedException();
        public void DeleteIfEmpty() => throw new NotImplementedException();
        public IFileEnumerator CreateFileEnumerator() => throw new NotImplementedException();
        public RemoteFolderInfo RemoteFolderWithFiles() => throw new NotImplementedException();
        public IFolderMoveExecutor Move(ISyncLocalFolderInfo newParent) => throw new NotImplementedException();
        public IFolderMoveExecutor Rename(string newName) => throw new NotImplementedException();
    }
}
