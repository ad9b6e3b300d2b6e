/*
 * Pairs one local folder's files with its server folder's files and keeps the stored state the
 * next sync starts from. ResolveLocalFilesAsync fills a pending list in three passes, and
 * GetMappedLocalFiles hands that list out and starts a new one. mappedNames records every local
 * name paired in the pass, which IsNewFile and the download pass consult. The SaveState overloads
 * write the folder binding and per-file links through LocalFolderInfoProvider, and UpdateState
 * swaps in a newer server listing for later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Maps a local folder's files to its server folder's files: by the links of the last sync,
    /// a missing linked file to an unlinked one of the same size and time (a local rename), then
    /// unlinked server files to local files of their name.
    /// </summary>
    internal class FolderSynchronizer : IFolderSynchronizer
    {
        private readonly SyncLocalFolderInfo folder;
        /// <summary>
        /// Links of the last sync, loaded once; SaveState writes to storage, not to this list, so
        /// it keeps the last sync's view.
        /// </summary>
        private readonly List<LocalFileInfo> links;
        /// <summary>
        /// Local names already paired during this pass.
        /// </summary>
        private readonly HashSet<string> mappedNames = new(LocalFileSystem.NameComparer);
        /// <summary>
        /// GetMappedLocalFiles replaces this list rather than clearing it, so the list it returned
        /// is not changed by later mapping.
        /// </summary>
        private List<ISyncLocalFileInfo> pending = new();
        private RemoteFolderInfo remote;

        /// <summary>
        /// False when the sync may not change the local side (upload only).
        /// </summary>
        private bool downloads = true;

        public FolderSynchronizer(SyncLocalFolderInfo folder, RemoteFolderInfo remoteFolder)
        {
            this.folder = folder;
            remote = remoteFolder;
            links = LocalFolderInfoProvider.LoadLinks(folder.FolderPath);
        }

        /// <summary>
        /// Cleared by the first ResolveLocalFilesAsync call.
        /// </summary>
        public bool NeedResolveLocalFiles { get; private set; } = true;

        public void UpdateState(RemoteFolderInfo remoteFolder)
        {
            remote = remoteFolder;
        }

        /// <summary>
        /// Stores the binding, creating the folder when it may come down, drops the subfolders the
        /// server deleted from the confirmed ones and confirms the folder in its parent's state.
        /// </summary>
        public void SaveState()
        {
            if (!folder.Exists)
            {
                // With no local folder, nothing is saved when downloads are off or the server
                // folder is deleted; otherwise the folder is created so its state can be stored.
                if (!downloads || remote.IsDeleted)
                {
                    return;
                }
                folder.Create();
            }
            // The stored binding holds the folder without its children.
            var binding = remote.CloneWithoutChildren();
            var deleted = Utils.EmptyIfNull(remote.Folders).Where(f => f.IsDeleted).ToList();
            LocalFolderInfoProvider.UpdateContainer(folder.FolderPath, c =>
            {
                c.RemoteFolderInfo = binding;
                // Deleted server subfolders leave the confirmed set, which GetMappedLocalFolders
                // reads as "seen at the last sync".
                deleted.ForEach(f => c.RemoveConfirmedSubfolder(f.Moniker));
            });
            var parentPath = Path.GetDirectoryName(folder.FolderPath);
            // The parent is updated only when the binding names a parent folder and the path has a
            // parent directory.
            if (!string.IsNullOrEmpty(binding.ParentFolderId) && parentPath != null)
            {
                LocalFolderInfoProvider.UpdateContainer(parentPath, c =>
                {
                    // Confirms only in a parent that is unbound or bound to the same server
                    // parent, and only once per moniker.
                    if ((c.RemoteFolderInfo.Id == null || c.RemoteFolderInfo.Id == binding.ParentFolderId) && !c.HasConfirmedSubfolder(binding.Moniker))
                    {
                        c.ConfirmedSubfolders.Add(binding.Moniker);
                    }
                });
            }
        }

        public void SaveState(LocalFileInfo localFile, RemoteFileInfo remoteFile)
        {
            LocalFolderInfoProvider.UpdateLinks(folder.FolderPath, stored =>
            {
                // Drops every stored link with this local name or this server id, so each name and
                // id keeps at most one link; a null or deleted server file, or a vanished local
                // file, just removes the link.
                stored.RemoveAll(l => LocalFileSystem.NameComparer.Equals(l.FileName, localFile.FileName) || (remoteFile?.Id != null && l.MappedInfo.Id == remoteFile.Id));
                if (remoteFile != null && !remoteFile.IsDeleted && File.Exists(Path.Combine(folder.FolderPath, localFile.FileName)))
                {
                    stored.Add(new LocalFileInfo { FileName = localFile.FileName, FileSize = localFile.FileSize, LastWriteTimeUtc = localFile.LastWriteTimeUtc, MappedInfo = remoteFile });
                }
            });
        }

        public IEnumerable<ISyncLocalFileInfo> GetMappedLocalFiles()
        {
            var mapped = pending;
            pending = new List<ISyncLocalFileInfo>();
            return mapped;
        }

        /// <summary>
        /// Maps all files in one pass; server files without a local file are only mapped (to be
        /// downloaded) with includeServerFiles.
        /// </summary>
        public Task ResolveLocalFilesAsync(bool includeServerFiles)
        {
            NeedResolveLocalFiles = false;
            downloads = includeServerFiles;
            var serverFiles = Utils.EmptyIfNull(remote.Files).ToList();
            // Dictionary of local files not yet paired, keyed by name under NameComparer; state
            // files are excluded.
            var unlinked = (folder.Exists ? new DirectoryInfo(folder.FolderPath).GetFiles() : Array.Empty<FileInfo>())
                .Where(f => !LocalFolderInfoProvider.IsStateFile(f.Name))
                .ToDictionary(f => f.Name, LocalFileSystem.NameComparer);
            // The live server file a link points to, or null, in which case Map uses a Missing
            // placeholder.
            RemoteFileInfo Current(LocalFileInfo link) => serverFiles.FirstOrDefault(s => s.Id == link.MappedInfo.Id && !s.IsDeleted);
            var missing = new List<LocalFileInfo>();
            foreach (var link in links)
            {
                // Pass 1: a link whose file still exists under its stored name.
                if (unlinked.Remove(link.FileName, out var file))
                {
                    Add(file, link, Current(link));
                }
                else
                {
                    missing.Add(link);
                }
            }
            foreach (var link in missing)
            {
                // Pass 2: e.g. link "a.txt" (1200 bytes, time T) is gone and unlinked "b.txt" has
                // 1200 bytes and time T, so "b.txt" is mapped with that link as a rename; the
                // first match wins.
                var renamed = unlinked.Values.FirstOrDefault(f => f.Length == link.FileSize && f.LastWriteTimeUtc == link.LastWriteTimeUtc);
                if (renamed != null)
                {
                    unlinked.Remove(renamed.Name);
                }
                // Without a match, the vanished file's path is mapped with its link.
                Add(renamed ?? new FileInfo(Path.Combine(folder.FolderPath, link.FileName)), link, Current(link));
            }
            // Pass 3: live, safely named server files that no stored link points to.
            foreach (var server in serverFiles.Where(s => !s.IsDeleted && IsSafeName(s.Name) && links.All(l => l.MappedInfo.Id != s.Id)))
            {
                if (unlinked.Remove(server.Name, out var file))
                {
                    Add(file, null, server);
                }
                else if (includeServerFiles && !mappedNames.Contains(server.Name))
                {
                    Add(new FileInfo(Path.Combine(folder.FolderPath, server.Name)), null, server);
                }
            }
            return Task.CompletedTask;
        }

        private void Add(FileInfo file, LocalFileInfo link, RemoteFileInfo server)
        {
            mappedNames.Add(file.Name);
            pending.Add(Map(file, link, server));
        }

        private SyncLocalFileInfo Map(FileInfo file, LocalFileInfo link, RemoteFileInfo server)
        {
            var info = new SyncLocalFileInfo(file) { Parent = folder, Link = link };
            // With no server file, a Missing placeholder in this remote folder is used.
            info.FileInfo.MappedInfo = server ?? RemoteFileInfo.Missing(file.Name, remote.Id);
            return info;
        }

        public Task<IEnumerable<ISyncLocalFileInfo>> FindMappedLocalFilesByIDAsync(string remoteFileId)
        {
            var serverFiles = Utils.EmptyIfNull(remote.Files).ToList();
            // Every stored link to that id, paired with the listing's entry of that id, deleted or
            // not, or a placeholder when absent.
            return Task.FromResult<IEnumerable<ISyncLocalFileInfo>>(links.Where(l => l.MappedInfo.Id == remoteFileId)
                .Select(l => Map(new FileInfo(Path.Combine(folder.FolderPath, l.FileName)), l, serverFiles.FirstOrDefault(s => s.Id == remoteFileId)))
                .ToList());
        }

        /// <summary>
        /// New means not paired with any local name in this pass.
        /// </summary>
        public bool IsNewFile(LocalFileInfo localFile) => !mappedNames.Contains(localFile.FileName);

        public ISyncLocalFileInfo FindUniqueName(ISyncLocalFileInfo file)
        {
            var taken = Utils.EmptyIfNull(remote.Files).Where(f => !f.IsDeleted).Select(f => f.Name).ToHashSet(LocalFileSystem.NameComparer);
            // Takes the first copy name (e.g. "report (stamp).pdf", then "report (stamp 2).pdf")
            // that no live server file and no local file uses, then maps it without a link to the
            // same server file.
            var name = FileWriter.GenerateFileNameCopies(file.FileInfo.FileName, file.FileInfo.MappedInfo.UpdatedAt)
                .First(n => !taken.Contains(n) && !File.Exists(Path.Combine(folder.FolderPath, n)));
            return Map(new FileInfo(Path.Combine(folder.FolderPath, name)), null, file.FileInfo.MappedInfo);
        }

        /// <summary>
        /// The subfolders bound to server folders (flagged deleted when the server deleted them
        /// and the local side may change), then a new local folder for each server subfolder that
        /// is neither here nor confirmed at the last sync (then it was deleted locally) and that
        /// canDownload accepts.
        /// </summary>
        public IEnumerable<ISyncLocalFolderInfo> GetMappedLocalFolders(Func<RemoteFolderInfo, bool> canDownload)
        {
            var servers = Utils.EmptyIfNull(remote.Folders).ToList();
            var mapped = new List<ISyncLocalFolderInfo>();
            // Local subfolders already bound to a server folder; IsDeleted is set only when the
            // sync may change the local side.
            foreach (var local in folder.CreateFileEnumerator().EnumerateFolders().Where(f => f.RemoteFolder.Moniker != null))
            {
                local.RemoteFolder.IsDeleted = downloads && servers.Any(s => s.Id == local.RemoteFolder.Id && s.IsDeleted);
                mapped.Add(local);
            }
            // The set of server subfolders confirmed at the last sync, read from stored state.
            var container = LocalFolderInfoProvider.LoadContainer(folder.FolderPath);
            foreach (var server in servers.Where(s => !s.IsDeleted && IsSafeName(s.Name) && !container.HasConfirmedSubfolder(s.Moniker) &&
                mapped.All(l => l.RemoteFolder.Id != s.Id) && canDownload(s)))
            {
                var local = new SyncLocalFolderInfo(Path.Combine(folder.FolderPath, server.Name));
                // A path whose folder already carries a binding is left alone.
                if (local.RemoteFolder.Moniker == null)
                {
                    local.RemoteFolder = server;
                    mapped.Add(local);
                }
            }
            return mapped;
        }

        public void BeforeDownloadingFile(LocalFileInfo localFile)
        {
            // Creates the folder and any missing parents; does nothing when it already exists.
            Directory.CreateDirectory(folder.FolderPath);
        }

        /// <summary>
        /// A server name that stays a name in this folder.
        /// </summary>
        private static bool IsSafeName(string name)
        {
            // Rejects empty names, "." and "..", and any '/', '\' or NUL, so Path.Combine with the
            // name stays inside this folder; e.g. "../x" fails on '/'.
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
        }
    }
}
