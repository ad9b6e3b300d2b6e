/*
 * Stores each local folder's sync state as two serialized files inside the folder, and hands out
 * the local sync workers. Reads go through LoadContainer and LoadLinks, which replace missing or
 * unreadable state with empty defaults. Every change goes through UpdateContainer, UpdateLinks or
 * Save under one static lock, so a read-change-write of a folder's state is not interleaved with
 * another. Move and Rename carry a file's links along with the file: the links leave the old name
 * or folder before the file moves, and in Move they reach the new folder after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Keeps each folder's sync state in the folder: its server binding and confirmed subfolders
    /// in ".lffolder"; in ".lffiles" the links of its files, each file as it was at the last sync
    /// with its server file (MappedInfo) as it was then.
    /// </summary>
    public class LocalFolderInfoProvider : ILocalFolderInfoProvider
    {
        /// <summary>
        /// Both stores are static, so every provider instance and every SyncLocalFolderInfo read
        /// and write the same state files.
        /// </summary>
        private static readonly LocalInfoSerializerHelper<RemoteFolderInfoContainer> folderStore = new(".lffolder");
        private static readonly LocalInfoSerializerHelper<List<LocalFileInfo>> fileStore = new(".lffiles");

        /// <summary>
        /// Held while a folder's stored state is read, changed and written.
        /// </summary>
        private static readonly object stateLock = new object();

        public static void Register(IClassFactory factory)
        {
            factory.Register<ILocalFolderInfoProvider, LocalFolderInfoProvider>();
        }

        /// <summary>
        /// Matches both store files and the .tmp files their Save writes, so HoldsNothingToKeep
        /// does not count them as folder content.
        /// </summary>
        internal static bool IsStateFile(string name) => name.StartsWith(".lf", StringComparison.Ordinal);

        internal static RemoteFolderInfoContainer LoadContainer(string folderPath)
        {
            // A missing or unreadable file yields empty state. The path is set from the caller
            // rather than read from the file, so a folder moved on disk still reports where it is
            // now.
            var container = folderStore.Load(folderPath) ?? new RemoteFolderInfoContainer();
            container.FolderPath = folderPath;
            container.RemoteFolderInfo ??= new RemoteFolderInfo();
            container.ConfirmedSubfolders ??= new List<RemoteMoniker>();
            return container;
        }

        internal static void UpdateContainer(string folderPath, Action<RemoteFolderInfoContainer> change)
        {
            lock (stateLock)
            {
                var container = LoadContainer(folderPath);
                change(container);
                folderStore.Save(folderPath, container);
            }
        }

        internal static List<LocalFileInfo> LoadLinks(string folderPath) => fileStore.Load(folderPath) ?? new List<LocalFileInfo>();

        /// <summary>
        /// Changes the folder's stored file links; nothing is kept for a folder that is gone.
        /// </summary>
        internal static void UpdateLinks(string folderPath, Action<List<LocalFileInfo>> change)
        {
            lock (stateLock)
            {
                // Save creates its temporary file in the folder, and that would throw for a folder
                // that no longer exists.
                if (!Directory.Exists(folderPath))
                {
                    return;
                }
                var links = LoadLinks(folderPath);
                change(links);
                fileStore.Save(folderPath, links);
            }
        }

        public RemoteFolderInfoContainer GetRemoteFolderInfo(ISyncLocalFolderInfo folder) => LoadContainer(folder.FolderPath);

        public RemoteFolderInfo ReadRemoteFolderInfo(ISyncLocalFolderInfo folder) => LoadContainer(folder.FolderPath).RemoteFolderInfo;

        public void Save(RemoteFolderInfoContainer container)
        {
            lock (stateLock)
            {
                folderStore.Save(container.FolderPath, container);
            }
        }

        public string ServerFolderName(ISyncLocalFolderInfo folder) => folder.Name;

        public IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo folder, RemoteFolderInfo remoteFolder)
        {
            // The cast needs a SyncLocalFolderInfo, and any other ISyncLocalFolderInfo throws
            // InvalidCastException.
            return new FolderSynchronizer((SyncLocalFolderInfo)folder, remoteFolder);
        }

        public IUpdateFileWorker CreateUpdateFileWorker(ISyncLocalFileInfo file) => new UpdateFileWorker((SyncLocalFileInfo)file);

        public IFileWriter CreateFileWriter(ISyncLocalFileInfo file) => new FileWriter(Path.Combine(file.FolderPath, file.FileInfo.FileName));

        public void Move(ISyncLocalFileInfo file, ISyncLocalFolderInfo newFolder)
        {
            var name = file.FileInfo.FileName;
            var moved = new List<LocalFileInfo>();
            UpdateLinks(file.FolderPath, links =>
            {
                // Names match as the local file system does, so on Windows or macOS a link stored
                // as Report.txt moves with report.txt. The removal compares by reference, so it
                // drops exactly the links collected here.
                moved.AddRange(links.Where(l => LocalFileSystem.NameComparer.Equals(l.FileName, name)));
                links.RemoveAll(moved.Contains);
            });
            ((SyncLocalFileInfo)file).MoveTo((SyncLocalFolderInfo)newFolder, name);
            // Links are added to the target only after the file has moved, and if the target
            // folder is gone UpdateLinks keeps nothing.
            UpdateLinks(newFolder.FolderPath, links => links.AddRange(moved));
        }

        /// <summary>
        /// Renames the file and its link; false when the new name is taken.
        /// </summary>
        public bool Rename(ISyncLocalFileInfo file, string newName)
        {
            var target = Path.Combine(file.FolderPath, newName);
            // Renaming onto an existing file or folder is refused before any link changes.
            if (File.Exists(target) || Directory.Exists(target))
            {
                return false;
            }
            var name = file.FileInfo.FileName;
            UpdateLinks(file.FolderPath, links =>
            {
                foreach (var link in links.Where(l => LocalFileSystem.NameComparer.Equals(l.FileName, name)))
                {
                    link.FileName = newName;
                    // The moniker takes the new local name but keeps its id, so the link still
                    // points to the same server file.
                    link.MappedInfo = link.MappedInfo.CloneWithName(newName);
                }
            });
            var local = (SyncLocalFileInfo)file;
            local.MoveTo(local.Parent, newName);
            return true;
        }
    }
}
