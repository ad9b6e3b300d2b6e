using SelveNor.FileSystem;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SelveNor
{
    /// <summary>
    /// Represents existent, newly created or deleted local file system object
    /// </summary>
    internal class SyncLocalFileInfo : ISyncLocalFileInfo
    {
        private readonly FileInfo fileInfo;
        public SyncLocalFileInfo(FileInfo file)
        {
            this.fileInfo = file;
            Refresh();
        }
        /// <summary>
        /// Get a containing folder (all files have one)
        /// </summary>
        internal SyncLocalFolderInfo Parent { get; set; }

        /// <summary>
        /// The file and its server file as they were at the last sync (the stored link); null when
        /// the file was not synced yet.
        /// </summary>
        internal LocalFileInfo Link { get; set; }

        internal bool Exists => fileInfo.Exists;

        internal string FullPath => fileInfo.FullName;

        public string FolderPath => Parent.FolderPath;

        public LocalFileInfo FileInfo { get; } = new LocalFileInfo();

        public RemoteFileInfo LastSyncFileInfo => Link?.MappedInfo;

        public RemoteFileInfo RemoteState => LastSyncFileInfo ?? FileInfo.MappedInfo;

        public RemoteFileInfo EnsureLastSyncFileInfo() => LastSyncFileInfo ?? new RemoteFileInfo();

        /// <summary>
        /// Size first, then the time of the last sync, then the checksum.
        /// </summary>
        public async Task<bool> DetectDifferentContent(RemoteFileInfo state)
        {
            if (!Exists || FileInfo.FileSize != state.Size)
            {
                return true;
            }
            if (state == LastSyncFileInfo && FileInfo.LastWriteTimeUtc == Link.LastWriteTimeUtc)
            {
                return false;
            }
            using (var stream = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return !string.Equals(Convert.ToHexStringLower(await SHA256.HashDataAsync(stream)), state.Checksum, StringComparison.Ordinal);
            }
        }

        public void Delete()
        {
            fileInfo.Delete();
            Refresh();
        }

        public void Refresh()
        {
            fileInfo.Refresh();
            FileInfo.FileName = fileInfo.Name;
            FileInfo.FileSize = fileInfo.Exists ? fileInfo.Length : 0;
            FileInfo.LastWriteTimeUtc = fileInfo.Exists ? fileInfo.LastWriteTimeUtc : default;
        }

        internal void MoveTo(SyncLocalFolderInfo folder, string name)
        {
            fileInfo.MoveTo(Path.Combine(folder.FolderPath, name));
            Parent = folder;
            Refresh();
        }
    }
}
