using System.Collections.Generic;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A local folder's files and subfolders that the sync has not visited yet.
    /// </summary>
    public interface IFileEnumerator
    {
        IEnumerable<ISyncLocalFileInfo> EnumerateFiles();

        IEnumerable<ISyncLocalFolderInfo> EnumerateFolders();

        /// <summary>
        /// The subfolder of that name, or null.
        /// </summary>
        ISyncLocalFolderInfo OpenSubfolder(string name);

        void MarkVisited(ISyncLocalFileInfo file);

        void MarkVisited(ISyncLocalFolderInfo folder);
    }
}
