using SelveNor.FileSystem;
using System.IO;

namespace SelveNor
{
    /// <summary>
    /// Represents existent, newly created or deleted local file system object
    /// </summary>
    internal class SyncLocalFileInfo
    {
        /// <summary>
        /// Held but not exposed by any member of this class.
        /// </summary>
        private readonly FileInfo fileInfo;
        public SyncLocalFileInfo(FileInfo file)
        {
            this.fileInfo = file;
        }
        /// <summary>
        /// Get a containing folder (all files have one)
        /// </summary>
        internal SyncLocalFolderInfo Parent { get; set; }
    }
}
