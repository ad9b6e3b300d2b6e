/*
 * Wraps a local directory together with its stored server binding, which the constructor reads
 * from the folder's state file. DeleteIfEmpty walks the tree and compares each file against its
 * stored link. RemoteFolderWithFiles rebuilds the last-sync server view from those same links.
 */
using System.IO;
using System.Linq;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A local folder of a sync; RemoteFolder starts as the server folder it was bound to at the
    /// last sync.
    /// </summary>
    public class SyncLocalFolderInfo : ISyncLocalFolderInfo
    {
        private readonly DirectoryInfo directory;

        public SyncLocalFolderInfo(string path)
        {
            directory = new DirectoryInfo(path);
            RemoteFolder = LocalFolderInfoProvider.LoadContainer(FolderPath).RemoteFolderInfo;
        }

        public string Name => directory.Name;

        /// <summary>
        /// Trailing separators are trimmed so the path is the same for state files and
        /// Path.Combine, whether or not it was given with one.
        /// </summary>
        public string FolderPath => Path.TrimEndingDirectorySeparator(directory.FullName);

        public bool Exists => directory.Exists;

        public RemoteFolderInfo RemoteFolder { get; set; }

        public void Create()
        {
            directory.Create();
            // DirectoryInfo caches its state, so without this Refresh, Exists would stay false
            // after Create.
            directory.Refresh();
        }

        public void Refresh() => directory.Refresh();

        /// <summary>
        /// Deletes the folder when it holds nothing to keep: only sync state, files unchanged
        /// since the last sync and folders like that.
        /// </summary>
        public void DeleteIfEmpty()
        {
            if (Exists && HoldsNothingToKeep(directory))
            {
                directory.Delete(true);
                directory.Refresh();
            }
        }

        private static bool HoldsNothingToKeep(DirectoryInfo folder)
        {
            var links = LocalFolderInfoProvider.LoadLinks(folder.FullName);
            // A file counts as unchanged when a link has its name, last write time and size. For
            // example, a file written after the sync differs in time and keeps the folder. Each
            // subfolder is checked against its own links.
            return folder.GetFiles().All(f => LocalFolderInfoProvider.IsStateFile(f.Name) || links.Any(l =>
                    LocalFileSystem.NameComparer.Equals(l.FileName, f.Name) && l.LastWriteTimeUtc == f.LastWriteTimeUtc && l.FileSize == f.Length)) &&
                folder.GetDirectories().All(HoldsNothingToKeep);
        }

        public IFileEnumerator CreateFileEnumerator() => new FileEnumerator(this);

        public RemoteFolderInfo RemoteFolderWithFiles()
        {
            var folder = RemoteFolder.CloneWithoutChildren();
            // Each link's MappedInfo is the server file as it was at the last sync, so the result
            // lists the server files of that sync.
            folder.Files = LocalFolderInfoProvider.LoadLinks(FolderPath).Select(l => l.MappedInfo).ToList();
            return folder;
        }

        public IFolderMoveExecutor Move(ISyncLocalFolderInfo newParent) => new FolderMoveExecutor(this, Path.Combine(newParent.FolderPath, Name), false);

        public IFolderMoveExecutor Rename(string newName) => new FolderMoveExecutor(this, Path.Combine(directory.Parent.FullName, newName), true);

        internal void MoveTo(string path) => directory.MoveTo(path);
    }
}
