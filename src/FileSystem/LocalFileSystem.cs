using System;

namespace SelveNor.FileSystem
{
    public class LocalFileSystem : ILocalFileSystem
    {
        public ISyncLocalFolderInfo OpenFolder(string path) => throw new NotImplementedException();

        public StringComparer LocalFileNameComparer => StringComparer.Ordinal;
    }
}
