/*
 * Reads a folder's file and subfolder lists once, at construction, and later hands out only the
 * entries whose names were not marked visited. Names are compared with
 * LocalFileSystem.NameComparer, so visited marks match the snapshot under the same rule the sync
 * uses elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// The files and subfolders a folder had when the enumerator was made, so what the sync
    /// writes meanwhile is not taken for new local items; sync state files are left out.
    /// </summary>
    internal class FileEnumerator : IFileEnumerator
    {
        private readonly SyncLocalFolderInfo folder;
        private readonly FileInfo[] files;
        private readonly DirectoryInfo[] folders;
        private readonly HashSet<string> visitedFiles = new(LocalFileSystem.NameComparer);
        private readonly HashSet<string> visitedFolders = new(LocalFileSystem.NameComparer);

        public FileEnumerator(SyncLocalFolderInfo folder)
        {
            this.folder = folder;
            var directory = new DirectoryInfo(folder.FolderPath);
            // A missing folder gives empty lists instead of throwing.
            files = directory.Exists ? directory.GetFiles() : Array.Empty<FileInfo>();
            folders = directory.Exists ? directory.GetDirectories() : Array.Empty<DirectoryInfo>();
        }

        public IEnumerable<ISyncLocalFileInfo> EnumerateFiles()
        {
            // Sync state files are filtered out on every call, along with files already marked
            // visited.
            foreach (var file in files.Where(f => !LocalFolderInfoProvider.IsStateFile(f.Name) && !visitedFiles.Contains(f.Name)))
            {
                var info = new SyncLocalFileInfo(file) { Parent = folder };
                // Each file gets a placeholder server entry from RemoteFileInfo.Missing, with its
                // name and the remote folder id.
                info.FileInfo.MappedInfo = RemoteFileInfo.Missing(file.Name, folder.RemoteFolder.Id);
                yield return info;
            }
        }

        public IEnumerable<ISyncLocalFolderInfo> EnumerateFolders()
        {
            // New folder items are built from the full path on each call; the visited filter
            // checks only the folder name.
            return folders.Where(d => !visitedFolders.Contains(d.Name)).Select(d => new SyncLocalFolderInfo(d.FullName));
        }

        public ISyncLocalFolderInfo OpenSubfolder(string name)
        {
            var path = Path.Combine(folder.FolderPath, name);
            // Checks the disk now rather than the snapshot, so a subfolder created after
            // construction is found.
            return Directory.Exists(path) ? new SyncLocalFolderInfo(path) : null;
        }

        public void MarkVisited(ISyncLocalFileInfo file) => visitedFiles.Add(file.FileInfo.FileName);

        public void MarkVisited(ISyncLocalFolderInfo folder) => visitedFolders.Add(folder.Name);
    }
}
