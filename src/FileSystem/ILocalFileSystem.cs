using System;

namespace SelveNor.FileSystem
{
    public interface ILocalFileSystem
    {
        ISyncLocalFolderInfo OpenFolder(string path);

        /// <summary>
        /// Compares file names as this file system does.
        /// </summary>
        StringComparer LocalFileNameComparer { get; }
    }
}
