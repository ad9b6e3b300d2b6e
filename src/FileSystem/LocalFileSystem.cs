using System;

namespace SelveNor.FileSystem
{
    public class LocalFileSystem : ILocalFileSystem
    {
        /// <summary>
        /// Linux file systems tell names apart by case; Windows and macOS ones don't.
        /// </summary>
        internal static StringComparer NameComparer { get; } = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        public ISyncLocalFolderInfo OpenFolder(string path) => new SyncLocalFolderInfo(path);

        public StringComparer LocalFileNameComparer => NameComparer;
    }
}
