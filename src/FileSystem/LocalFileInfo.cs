using System;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A local file's name, size and time, and the server file it maps to.
    /// </summary>
    public class LocalFileInfo
    {
        public string FileName { get; set; }

        public long FileSize { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        /// <summary>
        /// The server file this file syncs with; IsDeleted when there is none.
        /// </summary>
        public RemoteFileInfo MappedInfo { get; set; }
    }
}
