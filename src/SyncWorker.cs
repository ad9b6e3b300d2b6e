/*
 * Runs one synchronization pass between a local folder tree and a remote disk reached through the
 * scanner's API. RunAsync starts a background scan that fills localFolders. It may then replay the
 * server's change log through DownloadIncrementalAsync to apply remote creates, deletes, moves and
 * renames. Next it walks the tree through SyncFolderAsync, which queues per-file SyncFileAsync
 * tasks and per-subfolder tasks into fileOperations, and drains that dictionary until it is empty.
 * Finally it replays the log again as a dry run to advance the saved anchor and deletes server
 * folders whose local copies disappeared. The lookups by remote id wait on the background scan, so
 * it must be started before any log entry or subfolder filter is handled.
 */
using SelveNor.FileSystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using System.Runtime.Serialization;

namespace SelveNor
{
    /// <summary>
    /// Implementation a file sync.
    /// </summary>
    public class SyncWorker
    {
        /// <summary>
        /// Starting size of upload chunks to use when uploading large files,
        /// this value can be adjusted dynamically based on the maximum API execution
        /// time to avoid exceeding REST API execution limit.
        /// </summary>
        public const int DEFAULT_UPLOAD_CHUNK_SIZE_KB = 100 * 1024;

        /// <summary>
        /// Loads and saves the IncrementalInfo anchor, keyed by the folder path given to Load and
        /// Save; the constructor argument is passed as given.
        /// </summary>
        private static readonly LocalInfoSerializerHelper<IncrementalInfo>
            localInfoSerializerHelper = new(".lfincr");

        /// <summary>
        /// Persisted anchor for the change log: the connection it was recorded for and the last log
        /// entry id already handled.
        /// </summary>
        [DataContract]
        private class IncrementalInfo
        {
            /// <summary>
            /// Compared with API.ConnectionHashInfo; on a mismatch DownloadIncrementalAsync returns
            /// without applying or saving anything.
            /// </summary>
            [DataMember]
            public string ShareID { get; set; }

            /// <summary>
            /// Passed to GetRemoteDiskLogEntriesAsync as the starting point, and replaced by the
            /// greatest entry id of each non-empty batch.
            /// </summary>
            [DataMember]
            public string LastID { get; set; }
        }

        /// <summary>
        /// Every remote call goes through this scanner's RemoteAPI, so replacing Scanner also
        /// replaces the remote endpoint.
        /// </summary>
        [DependencyInjection]
        public ISyncWorkerScanner Scanner { get; set; } = new SnapshotSyncWorkerScanner();

        private IRemoteDiskAPI API => Scanner.RemoteAPI;

        /// <summary>
        /// Provides info for folders on the local file system
        /// </summary>
        [DependencyInjection]
        public ILocalFolderInfoProvider FolderInfoProvider { get; set; }

        /// <summary>
        /// Provides access to the local file system.
        /// </summary>
        [DependencyInjection]
        public ILocalFileSystem FileSystem { get; set; }

        /// <summary>
        /// Determine what modifications need to be synchronized.
        /// </summary>
        /// <remarks>
        /// If set to download, the thread will not scan the local directory itself and let
        /// the download stateflow to replace the remote contents.
        /// </remarks>
        public SyncMode SyncMode { get; set; }

        /// <summary>
        /// Determine the the server supports incremental sync.
        /// </summary>
        public UseIncrementalSync UseIncremental { get; set; }

        /// <summary>
        /// Folders found by the background scan, plus folders added while replaying create entries;
        /// searched linearly by remote id. The scan and the replay can add to it at the same time.
        /// </summary>
        private readonly ConcurrentBag<ISyncLocalFolderInfo> localFolders =
            new();

        /// <summary>
        /// Remote ids of folders reached by SyncFolderAsync in this pass;
        /// ExecuteDeleteRemoteFoldersAsync treats these ids as still present.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISyncLocalFolderInfo> knownLocalFolders = new();

        /// <summary>
        /// Outstanding file and folder tasks that RunAsync waits for; the value is the file being
        /// synced, or default for a folder task.
        /// </summary>
        private readonly ConcurrentDictionary<Task, SyncFileInfo> fileOperations = new();

        /// <summary>
        /// Local folder to synchronize.
        /// </summary>
        public string TargetFolder { get; set; }

        /// <summary>
        /// Instructs to execute a test connection with the server.
        /// </summary>
        public bool ConnectivityTest { get; set; }

        /// <summary>
        /// Background scan started by RunAsync; GetLocalFolderByIdAsync and OkDownloadSubfolder
        /// wait for it, since a lookup made before it ends can miss folders.
        /// </summary>
        private Task scanFoldersTask;

        /// <summary>
        /// Zero or negative means UploadChunkKb falls back to the default chunk size.
        /// </summary>
        private int uploadchunkSize;

        /// <summary>
        /// Folder paths already synced or targeted by a move, compared with the file system's name
        /// comparer; SyncFolderAsync skips a path seen twice. Recreated on each RunAsync call.
        /// </summary>
        private ConcurrentDictionary<string, object> visitedFolders;

        /// <summary>
        /// Initiate the sync worker.
        /// </summary>
        public async Task RunAsync()
        {
            // A missing root is created and flagged as new, so the first log replay runs as a dry
            // run that only records an anchor instead of applying entries to an empty tree.
            var rootFolder = FileSystem.OpenFolder(TargetFolder);

            var newFolder = false;
            if (!rootFolder.Exists)
            {
                rootFolder.Create();
                newFolder = true;
            }

            // Clears the lists from an earlier call so its folders and ids do not count in this
            // pass.
            localFolders.Clear();
            knownLocalFolders.Clear();
            visitedFolders = new(FileSystem.LocalFileNameComparer);
            // Captured once so every branch of RunAsync uses the same mode even if the property
            // changes while the pass runs.
            var syncMode = SyncMode;
            // Start a round-robin pass to scan local paths in paralel to the REST API call.
            // The call will update remote ids for local folders that have been renamed.
            scanFoldersTask = Task.Factory.StartNew(
                () => CollectLocalFolderInfo(rootFolder));
            // The scan already holds this rootFolder object, so setting its remote info here makes
            // the root findable by its id once the call returns.
            rootFolder.RemoteFolder = await API.GetRootFolderInfoAsync();

            var useIncrementalSync = false;
            // Upload mode never replays the log, because remote changes are not pulled in that
            // mode.
            if (UseIncremental != UseIncrementalSync.NoIncremental && syncMode != SyncMode.Upload)
            {
                try
                {
                    Utils.TraceInformation($"Initiating incremental sync in mode {syncMode}, dryrun: {newFolder}.");
                    // A failure is only traced: the pass continues with the full folder walk, and
                    // useIncrementalSync stays false so no anchor-moving replay follows.
                    await DownloadIncrementalAsync(rootFolder, newFolder);
                    useIncrementalSync = true;
                }
                catch (Exception e)
                {
                    Utils.Trace(e);
                }
            }

            // Incremental-only mode ends here even if the replay above failed, skipping the folder
            // walk and the deletion of server folders.
            if (UseIncremental == UseIncrementalSync.IncrementalOnly)
            {
                Utils.TraceInformation($"Incremental-only sync completed in mode {syncMode}.");
                return;
            }

            // The root is synced with no parent id and queryRemoteFolder false, so it keeps the
            // info fetched above and skips the rename and move checks.
            var task = SyncFolderAsync(rootFolder, syncMode, default, false);
            fileOperations.TryAdd(task, default);

            // Running tasks queue more tasks, so the keys are re-read on every round and the loop
            // stops only when nothing is outstanding. WhenAny returns the finished task without
            // rethrowing, so a failed file or folder task does not stop the loop.
            while (fileOperations.Any())
            {
                var completed = await Task.WhenAny(fileOperations.Keys.ToArray());
                fileOperations.TryRemove(completed, out _);
            }

            // After this pass's own changes, a dry-run replay moves LastID past the log entries
            // they produced, so the next run starts after them.
            if (useIncrementalSync)
            {
                try
                {
                    Utils.TraceInformation($"Dry-running a post-sync incremental sync in mode {syncMode} to move the sync anchors.");
                    await DownloadIncrementalAsync(rootFolder, true);
                }
                catch (Exception e)
                {
                    Utils.Trace(e);
                }
            }

            // Download mode never removes server folders, and a connectivity test changes nothing
            // on the server.
            if (syncMode != SyncMode.Download && !ConnectivityTest)
            {
                await ExecuteDeleteRemoteFoldersAsync();
            }

            if (ConnectivityTest)
            {
                Utils.TraceInformation($"Connectivity test completed {syncMode}.");
            }
            else
            {
                Utils.TraceInformation($"Sync completed {syncMode}.");
            }
        }

        /// <summary>
        /// Depth-first walk of the local folders on disk, reporting every non-empty remote id; used
        /// by ExecuteDeleteRemoteFoldersAsync as a slower fallback.
        /// </summary>
        private void CollectFolderIds(ISyncLocalFolderInfo folder, Action<string> onId)
        {
            var currentId = folder.RemoteFolder?.Id;
            if (!string.IsNullOrEmpty(currentId))
            {
                onId(currentId);
            }

            var enumerator = folder.CreateFileEnumerator();
            foreach (var subfolder in enumerator.EnumerateFolders())
            {
                CollectFolderIds(subfolder, onId);
            }
        }

        /// <summary>
        /// Deletes a server folder when a local folder still lists it as a confirmed subfolder, but
        /// no known local folder carries its id and no subfolder of that name exists. Ids come from
        /// localFolders and knownLocalFolders first; the full disk walk runs at most once, for the
        /// first candidate. Each id is deleted once even if several parents list it, and every
        /// listing confirmation is dropped and saved. The returned task completes when all
        /// deletions finish.
        /// </summary>
        private Task ExecuteDeleteRemoteFoldersAsync()
        {
            // Collect all known folder ids to make sure we aren't deleting moved folders.
            var hashAllIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var localFolder in localFolders)
            {
                // A folder without a remote id adds the empty string, which no real id matches.
                hashAllIds.Add(localFolder.RemoteFolder?.Id ?? "");
            }

            foreach (var key in knownLocalFolders.Keys)
            {
                hashAllIds.Add(key);
            }

            var folderIdCollectionStarted = false;
            var deleteTasks = new Dictionary<string, Task>();
            // Run a quick check before checking individual folders.
            foreach (var localFolder in localFolders)
            {
                var rFolderContainer = FolderInfoProvider.GetRemoteFolderInfo(localFolder);
                var confirmedFolders = rFolderContainer.ConfirmedSubfolders;
                if (confirmedFolders == null)
                {
                    continue;
                }

                var saveNeeded = false;
                foreach (var remoteFolder in confirmedFolders)
                {
                    var id = remoteFolder.Id;
                    // Either the id still exists somewhere locally, which means the folder was
                    // moved, or a subfolder with that name is still present, so nothing was
                    // removed.
                    if (hashAllIds.Contains(id) ||
                        localFolder.CreateFileEnumerator().OpenSubfolder(remoteFolder.Name) != null)
                    {
                        continue;
                    }

                    // The walk runs only once; for later candidates the id check above already
                    // sees everything the walk added.
                    if (!folderIdCollectionStarted)
                    {
                        CollectFolderIds(FileSystem.OpenFolder(TargetFolder), id => hashAllIds.Add(id));
                        folderIdCollectionStarted = true;
                        if (hashAllIds.Contains(id))
                        {
                            continue;
                        }
                    }

                    // Guards against starting a second delete when another local folder lists the
                    // same confirmed subfolder.
                    if (!deleteTasks.ContainsKey(id))
                    {
                        Utils.TraceInformation($"Removing folder {localFolder.FolderPath}/{remoteFolder.Name} server-side {id} as it had been removed locally.");
                        deleteTasks.Add(id, API.DeleteFolderAsync(id, false));
                    }

                    // The confirmation is dropped even when the delete was started for another
                    // parent, so every container stops listing the folder.
                    if (rFolderContainer.RemoveConfirmedSubfolder(remoteFolder))
                    {
                        saveNeeded = true;
                    }
                }

                if (saveNeeded)
                {
                    FolderInfoProvider.Save(rFolderContainer);
                }
            }
            // A failed deletion surfaces through this task to RunAsync.
            return Task.WhenAll(deleteTasks.Values.ToArray());
        }

        /// <summary>
        /// Removes a local file after a remote delete only if it still has the name and content
        /// recorded at the last sync; a renamed or edited local file is kept.
        /// </summary>
        private async Task DeleteLocalFileOnNoChangeAsync(ISyncLocalFileInfo localFile)
        {
            var remoteState = localFile.EnsureLastSyncFileInfo();
            var canDelete = NamesAreEqual(remoteState.Name, localFile.FileInfo.FileName);
            if (canDelete)
            {
                canDelete = !await localFile.DetectDifferentContent(remoteState);
            }
            if (canDelete)
            {
                localFile.Delete();
            }
        }

        /// <summary>
        /// Acts only when the local name still matches the recorded remote name, so a locally
        /// renamed folder is left as it is. Files and subfolders are handled recursively first,
        /// then the folder is deleted if nothing was kept in it.
        /// </summary>
        private async Task DeleteFolderAsync(ISyncLocalFolderInfo folder)
        {
            if (NamesAreEqual(folder.RemoteFolder.Name, folder.Name))
            {
                await Task.WhenAll(GenerateCascadeDeleteTasks(folder).ToArray());
                folder.DeleteIfEmpty();
                // Remove the deleted area from the confirmed subfolders list of the parent
                // local folder
                var removeFromFolder =
                    await GetLocalFolderByIdAsync(folder.RemoteFolder.ParentFolderId);
                if (removeFromFolder != null)
                {
                    var subFolders = FolderInfoProvider.GetRemoteFolderInfo(removeFromFolder);
                    if (subFolders.RemoveConfirmedSubfolder(folder.RemoteFolder.Moniker))
                    {
                        FolderInfoProvider.Save(subFolders);
                    }
                }
            }
        }

        private struct SyncResultPair
        {
            public LocalFileInfo LocalInfo { get; set; }
            public RemoteFileInfo RemoteInfo { get; set; }
        }

        /// <summary>
        /// Lazy sequence: the first task deletes unchanged files mapped to this folder, resolving
        /// in Download mode and marking each file visited; then one DeleteFolderAsync task per
        /// subfolder. Nothing starts until DeleteFolderAsync materializes the sequence with
        /// ToArray.
        /// </summary>
        private IEnumerable<Task> GenerateCascadeDeleteTasks(ISyncLocalFolderInfo folder)
        {
            var fileEnumerator = folder.CreateFileEnumerator();
            var fileSynchronizer = FolderInfoProvider.CreateFolderSynchronizer(folder,
                folder.RemoteFolderWithFiles());

            yield return ResolveLocalFilesAsync(
                fileSynchronizer,
                SyncMode.Download,
                (f) =>
                {
                    fileEnumerator.MarkVisited(f);
                    return DeleteLocalFileOnNoChangeAsync(f);
                });

            foreach (var subFolder in fileEnumerator.EnumerateFolders())
            {
                yield return DeleteFolderAsync(subFolder);
            }
        }

        /// <summary>
        /// Replays the server change log from the saved anchor, batch after batch, until a batch
        /// comes back empty. Without saved data a new anchor starting from the previous day is
        /// created and the call is forced into dry-run mode, so the first run only records the
        /// latest id. A dry run reads entries only to advance LastID. The anchor is saved after
        /// each fully processed batch, so an exception mid-batch leaves the last saved batch as the
        /// resume point.
        /// </summary>
        private async Task DownloadIncrementalAsync(ISyncLocalFolderInfo rootFolder, bool dryRun)
        {
            var folderPath = rootFolder.FolderPath;
            var data = localInfoSerializerHelper.Load(folderPath);
            var needSaveData = false;
            if (data == null)
            {
                // For example, a run on any day formats the previous day as eight digits, year,
                // month and day, and that string becomes the first LastID.
                data = new IncrementalInfo
                {
                    LastID = String.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd}", DateTime.Today.AddDays(-1)),
                    ShareID = API.ConnectionHashInfo
                };
                dryRun = true;
                needSaveData = true;
            }
            else if (data.ShareID != API.ConnectionHashInfo)
            {
                // The method returns without an exception, so RunAsync counts the replay as
                // successful.
                Utils.TraceError($"Connection hash does not match, aborting incremental sync: path {rootFolder.FolderPath}, saved hash {data.ShareID}, connection {API.ConnectionHashInfo}");
                return;
            }

            // The folder lookups below search what the background scan collected; without a
            // started scan the replay does nothing.
            if (scanFoldersTask == null)
            {
                return;
            }

            while (true)
            {
                Utils.TraceInformation("Getting incremental sync in from " + data.LastID + ".");
                var info = await API.GetRemoteDiskLogEntriesAsync(data.LastID);
                string lastId = null;
                if (ConnectivityTest)
                {
                    // A connectivity test stops after the first fetch, before saving any new
                    // anchor.
                    Utils.TraceInformation($"{nameof(API.GetRemoteDiskLogEntriesAsync)} returned {info.Length:#,##0} entries, exiting for connectivity test.");
                    return;
                }
                // Entries are sorted by ID with the default string order, so lastId ends as the
                // greatest ID of the batch.
                foreach (var t in info.OrderBy(e => e.ID))
                {
                    lastId = t.ID;
                    if (dryRun)
                    {
                        continue;
                    }

                    switch (t.Action)
                    {
                        // A restore brings the item back as a create does, so a restored item
                        // that is still here is kept.
                        case RemoteDiskLogAction.Create:
                        case RemoteDiskLogAction.Restore:
                            // Only folder entries are handled here. A folder not yet known locally
                            // is placed under its local parent, using the server copy without its
                            // children.
                            if (t.LogType == RemoteDiskLogType.Folder)
                            {
                                var localCopyTask = GetLocalFolderByIdAsync(t.FolderID);
                                var serverInfoTask = API.GetFolderInfoAsync(t.FolderID);
                                await Task.WhenAll(localCopyTask, serverInfoTask);
                                var serverInfo = serverInfoTask.Result?.CloneWithoutChildren();
                                if (localCopyTask.Result == null && serverInfo != null)
                                {
                                    var localParent = await GetLocalFolderByIdAsync(serverInfo.ParentFolderId);
                                    var subFolderPath = localParent != null
                                        ? Path.Combine(localParent.FolderPath, serverInfo.Name ?? string.Empty)
                                        : null;
                                    // Rejects a server name that would resolve outside the parent
                                    // folder, such as a rooted name or one that climbs with "..".
                                    if (localParent != null && IsInsideFolder(localParent.FolderPath, subFolderPath))
                                    {
                                        var subFolder = FileSystem.OpenFolder(subFolderPath);
                                        if (!serverInfo.IsDeleted)
                                        {
                                            // A local folder already linked to a remote id is left
                                            // alone; otherwise it takes the server info, and its
                                            // synchronizer state is updated and saved.
                                            if (!subFolder.Exists || string.IsNullOrEmpty(subFolder.RemoteFolder?.Id))
                                            {
                                                subFolder.RemoteFolder = serverInfo;
                                                var synchronizer =
                                                    FolderInfoProvider.CreateFolderSynchronizer(subFolder,
                                                        subFolder.RemoteFolderWithFiles());
                                                synchronizer.UpdateState(serverInfo);
                                                synchronizer.SaveState();
                                            }
                                        }
                                        // Added even when the server marks it deleted, so later
                                        // entries in the batch can find it by id.
                                        localFolders.Add(subFolder);
                                    }
                                }
                            }

                            break;
                        case RemoteDiskLogAction.Delete:
                        case RemoteDiskLogAction.PermanentDelete:
                            switch (t.LogType)
                            {
                                case RemoteDiskLogType.Folder:
                                    var localFolder = await GetLocalFolderByIdAsync(t.FolderID);
                                    if (localFolder != null)
                                    {
                                        await DeleteFolderAsync(localFolder);
                                    }

                                    break;
                                case RemoteDiskLogType.File:
                                    // A null name means the file is matched by its remote file id
                                    // alone.
                                    var localFile = await GetLocalFileMatchAsync(t.FolderID, t.FileID, null);
                                    if (localFile != null)
                                    {
                                        await DeleteLocalFileOnNoChangeAsync(localFile);
                                    }

                                    break;
                            }

                            break;
                        case RemoteDiskLogAction.Move:
                            switch (t.LogType)
                            {
                                case RemoteDiskLogType.Folder:
                                    var folder = await GetLocalFolderByIdAsync(t.FolderID);
                                    if (folder != null)
                                    {
                                        // For moves, Item holds the destination folder id; the
                                        // entry is skipped unless both the source and the
                                        // destination are known locally.
                                        var newFolder = await GetLocalFolderByIdAsync(t.Item);
                                        if (newFolder != null)
                                        {
                                            // ExecuteMove records the move path as visited, so
                                            // SyncFolderAsync will not walk that path again in
                                            // this pass.
                                            ExecuteMove(folder.Move(newFolder));
                                        }
                                    }

                                    break;
                                case RemoteDiskLogType.File:
                                    var localFile = await GetLocalFileMatchAsync(t.FolderID, t.FileID, null);
                                    if (localFile != null)
                                    {
                                        var newFolder = await GetLocalFolderByIdAsync(t.Item);
                                        if (newFolder != null)
                                        {
                                            FolderInfoProvider.Move(localFile, newFolder);
                                        }
                                    }

                                    break;
                            }

                            break;
                        case RemoteDiskLogAction.Rename:
                            switch (t.LogType)
                            {
                                case RemoteDiskLogType.File:
                                    // Item2 narrows the match to the file with that local name,
                                    // and Item is the new name. The rename is applied only while
                                    // the local name equals the recorded remote name, so a local
                                    // rename is kept.
                                    var localFile = await GetLocalFileMatchAsync(t.FolderID, t.FileID, t.Item2);
                                    if (localFile != null)
                                    {
                                        if (NamesAreEqual(localFile.RemoteState.Name, localFile.FileInfo.FileName))
                                        {
                                            FolderInfoProvider.Rename(localFile, t.Item);
                                        }
                                    }

                                    break;
                                case RemoteDiskLogType.Folder:
                                    var localFolder = await GetLocalFolderByIdAsync(t.FolderID);
                                    if (localFolder != null)
                                    {
                                        if (NamesAreEqual(localFolder.RemoteFolder.Name, localFolder.Name))
                                        {
                                            if (localFolder != null)
                                                localFolder.Rename(t.Item)?.Execute();
                                        }
                                    }

                                    break;
                            }

                            break;
                        // Invalid entries are skipped, but their ID still advances lastId.
                        case RemoteDiskLogAction.Invalid:
                            break;
                    }
                }

                // An empty batch ends the loop; a newly created anchor is saved here only when no
                // batch carried entries.
                if (string.IsNullOrEmpty(lastId))
                {
                    if (needSaveData)
                    {
                        localInfoSerializerHelper.Save(folderPath, data);
                    }

                    break;
                }

                // The next request starts from the greatest ID of this batch.
                data.LastID = lastId;
                localInfoSerializerHelper.Save(folderPath, data);
                needSaveData = false;
                lastId = null;
            }
        }

        /// <summary>
        /// Compares full paths ordinally after adding a separator to the base. With base /a/b,
        /// /a/b/c is inside, while /a/bc and /a/b itself are not. An empty input stands for the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Depth-first recursion that runs on the background task started by RunAsync.
        /// </summary>
        private void CollectLocalFolderInfo(ISyncLocalFolderInfo localFolder)
        {
            localFolders.Add(localFolder);
            var localEnumerator = localFolder.CreateFileEnumerator();
            foreach (var subFolder in localEnumerator.EnumerateFolders())
            {
                CollectLocalFolderInfo(subFolder);
            }
        }

        /// <summary>
        /// Filter passed to GetMappedLocalFolders; true lets a remote subfolder be synced. Upload
        /// mode always allows it. A folder already known locally by id returns false. In
        /// UploadMirrorServer mode, a subfolder the parent once confirmed but that is now missing
        /// locally, or present without remote info, also returns false.
        /// </summary>
        private bool OkDownloadSubfolder(RemoteFolderInfo folderInfo)
        {
            if (SyncMode == SyncMode.Upload)
            {
                return true;
            }

            // The filter is synchronous, so it blocks the calling thread until the background scan
            // ends.
            scanFoldersTask?.GetAwaiter().GetResult();
            var localFolder = GetLocalFolderByRemoteFolderId(folderInfo.Id);
            if (localFolder != null)
            {
                // Already exists
                return false;
            }

            // If need to mirror the server, check if a local folder has been created
            // So not to overwrite any newly created items server-side.
            if (SyncMode == SyncMode.UploadMirrorServer)
            {
                var parentFolder = GetLocalFolderByRemoteFolderId(folderInfo.ParentFolderId);
                if (parentFolder != null &&
                    FolderInfoProvider.GetRemoteFolderInfo(parentFolder).HasConfirmedSubfolder(folderInfo.Moniker))
                {
                    if (parentFolder.CreateFileEnumerator().OpenSubfolder(folderInfo.Name)?.RemoteFolder == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Linear search; a null id matches the first folder whose remote info or id is null.
        /// </summary>
        private ISyncLocalFolderInfo GetLocalFolderByRemoteFolderId(string folderId)
        {
            return localFolders.FirstOrDefault(f => f.RemoteFolder?.Id == folderId);
        }

        /// <summary>
        /// Polls every 100 ms while the scan runs and returns as soon as a match appears. It
        /// returns null once the scan has ended without a match, including when the scan failed,
        /// since IsCompleted is true then too.
        /// </summary>
        private async Task<ISyncLocalFolderInfo> GetLocalFolderByIdAsync(string folderID)
        {
            while (true)
            {
                var scanInProgress = scanFoldersTask != null && !scanFoldersTask.IsCompleted;
                var localFolder = GetLocalFolderByRemoteFolderId(folderID);
                if (localFolder != null || !scanInProgress)
                {
                    return localFolder;
                }

                await Task.WhenAny(scanFoldersTask, Task.Delay(100));
            }
        }

        /// <summary>
        /// Asks a new synchronizer for the folder for local files mapped to the remote file id;
        /// with a name given, the first match under the local name comparer wins.
        /// </summary>
        private async Task<ISyncLocalFileInfo> GetLocalFileMatchAsync(
            ISyncLocalFolderInfo folder,
            string remoteFileID, string fileName)
        {
            var possibleFileInfo =
                await FolderInfoProvider.CreateFolderSynchronizer(folder,
                        folder.RemoteFolderWithFiles())
                    .FindMappedLocalFilesByIDAsync(remoteFileID);
            if (!string.IsNullOrEmpty(fileName))
            {
                return possibleFileInfo.Where(f => NamesAreEqual(fileName, f.FileInfo.FileName))
                    .FirstOrDefault();
            }

            return possibleFileInfo.FirstOrDefault();
        }

        /// <summary>
        /// Uses the local file system's comparer, so case is ignored only where that file system
        /// ignores it.
        /// </summary>
        private bool NamesAreEqual(string fileName1, string fileName2)
        {
            return FileSystem.LocalFileNameComparer.Compare(fileName1, fileName2) == 0;
        }

        /// <summary>
        /// Returns null when the remote folder id has no local folder.
        /// </summary>
        private async Task<ISyncLocalFileInfo> GetLocalFileMatchAsync(
            string remoteFolderID,
            string remoteFileID, string fileName)
        {
            var folder = await GetLocalFolderByIdAsync(remoteFolderID);
            if (folder == null)
            {
                return default;
            }

            return await GetLocalFileMatchAsync(folder, remoteFileID, fileName);
        }

        /// <summary>
        /// Optional controller to provide notifications for the sync process.
        /// </summary>
        [DependencyInjection]
        public ISyncWorkerController SyncWorkerController { get; set; }

        /// <summary>
        /// The task is registered in fileOperations before the controller is notified, so RunAsync
        /// waits for it even if the caller drops it.
        /// </summary>
        private Task SyncFileAndChain(SyncFileInfo syncInfo, SyncMode syncMode)
        {
            var task = SyncFileAsync(syncInfo, syncMode);
            fileOperations.TryAdd(task, syncInfo);

            OnSyncLocalFile(syncInfo);

            return task;
        }

        private void OnSyncLocalFile(SyncFileInfo info)
        {
            SyncWorkerController?.OnSyncLocalFile(info.LocalFile);
        }

        /// <summary>
        /// Alternates between handing each mapped file to fileAction and asking the synchronizer to
        /// resolve more files, until it reports nothing left to resolve. The resolve flag is false
        /// only in Upload mode. A null task from fileAction means there is nothing to await for
        /// that file.
        /// </summary>
        private async Task ResolveLocalFilesAsync(IFolderSynchronizer synchronizer,
            SyncMode syncMode, Func<ISyncLocalFileInfo, Task> fileAction)
        {
            var syncOperations = new List<Task>();
            while (true)
            {
                foreach (var fileInfo in synchronizer.GetMappedLocalFiles())
                {
                    var task = fileAction(fileInfo);
                    if (task != null)
                    {
                        syncOperations.Add(task);
                    }
                }

                if (!synchronizer.NeedResolveLocalFiles)
                {
                    break;
                }

                await synchronizer.ResolveLocalFilesAsync(syncMode != SyncMode.Upload);
            }

            await Task.WhenAll(syncOperations);
        }

        /// <summary>
        /// First syncs the files the synchronizer maps to remote entries in the given mode. Then,
        /// when a local enumerator is given, it uploads every file the synchronizer reports as new.
        /// In Download mode the enumerator is null, so only mapped files are synced.
        /// </summary>
        private async Task AddFilesAsync(IFolderSynchronizer synchronizer,
            IFileEnumerator fileEnumerator, string folderId, SyncMode syncMode)
        {
            var syncOperations = new List<Task>();
            await ResolveLocalFilesAsync(synchronizer, syncMode, (fileInfo) =>
            {
                var newSyncInfo = new SyncFileInfo { LocalFile = fileInfo, Synchronizer = synchronizer };
                Task task = SyncFileAndChain(newSyncInfo, syncMode);
                syncOperations.Add(task);
                fileEnumerator?.MarkVisited(fileInfo);
                // Returning null keeps ResolveLocalFilesAsync from awaiting these tasks; they are
                // collected here and awaited at the end.
                return null;
            });

            if (fileEnumerator != null)
            {
                foreach (var localFile in fileEnumerator.EnumerateFiles())
                {
                    if (synchronizer.IsNewFile(localFile.FileInfo))
                    {
                        // Stores this folder's remote id on the file's mapping before the upload
                        // starts.
                        localFile.FileInfo.MappedInfo.FolderId = folderId;
                        var newSyncInfo = new SyncFileInfo { LocalFile = localFile, Synchronizer = synchronizer };
                        // New local files always use Upload mode; this branch only runs when
                        // syncMode is not Download.
                        var task = SyncFileAndChain(newSyncInfo, SyncMode.Upload);
                        syncOperations.Add(task);
                    }
                }
            }

            await Task.WhenAll(syncOperations);
        }

        /// <summary>
        /// When replacing a local file with a remote one download the file to an unique name
        /// so it doesn't get lost.
        /// </summary>
        /// <remarks>
        /// The local file will be renamed with a date modified suffix if the suffix isn't
        /// already there.
        /// </remarks>
        public bool MakeBackupWhenReplacingFiles { get; set; }

        /// <summary>
        /// Size (KB) of the chunks to use to upload files.
        /// </summary>
        public int UploadChunkKb
        {
            // For example, an unset or zero value yields 100 * 1024 = 102400 KB.
            get
            {
                if (uploadchunkSize >= 1)
                {
                    return uploadchunkSize;
                }

                return DEFAULT_UPLOAD_CHUNK_SIZE_KB;
            }
            set { uploadchunkSize = value; }
        }

        /// <summary>
        /// Asks SyncFileWorker which action applies, then filters it by mode: Upload skips local
        /// deletes and downloads, and Download skips remote deletes and uploads. ExecuteDefault
        /// runs only after a delete that was actually carried out. The worker is disposed when the
        /// method ends.
        /// </summary>
        private async Task SyncFileAsync(SyncFileInfo syncFileInfo, SyncMode syncMode)
        {
            var executeDefault = false;
            using var helper = new SyncFileWorker(Scanner, FileSystem, FolderInfoProvider,
                syncFileInfo, syncMode);
            switch (await helper.DetectActionAsync())
            {
                case SyncAction.DeleteLocal:
                    if (syncMode == SyncMode.Upload)
                    {
                        return;
                    }

                    helper.ExecuteDeleteLocal();
                    executeDefault = true;
                    break;
                case SyncAction.DeleteRemote:
                    if (syncMode == SyncMode.Download)
                    {
                        break;
                    }

                    await helper.ExecuteDeleteRemoteAsync();
                    executeDefault = true;
                    break;
                case SyncAction.DownloadNewName:
                    // Conflict case: the remote copy needs a free local name. In Download mode it
                    // is downloaded under that name and the sync link is broken.
                    var downloadRemoteFile = syncFileInfo.Synchronizer
                        .FindUniqueName(syncFileInfo.LocalFile);
                    if (syncMode == SyncMode.Download)
                    {
                        await helper.DownloadFileAsync(downloadRemoteFile, null);
                        helper.BreakSyncLink();
                    }
                    else
                    {
                        // Otherwise the server file is renamed first. If that succeeds, the local
                        // file is uploaded while, except in Upload mode, the renamed remote copy
                        // is downloaded; a null result skips both.
                        var renameTo = await
                            helper.RenameServerFileAsync(downloadRemoteFile.FileInfo.FileName);
                        if (renameTo != null)
                        {
                            var doDownload = syncMode != SyncMode.Upload;
                            var taskUpload = helper.ExecuteUploadFile(UploadChunkKb);
                            Task downloadTask = doDownload
                                ? helper.DownloadFileAsync(downloadRemoteFile, renameTo)
                                : Task.CompletedTask;
                            await Task.WhenAll(downloadTask, taskUpload);
                        }
                    }

                    break;
                case SyncAction.Upload:
                    if (syncMode == SyncMode.Download)
                    {
                        break;
                    }

                    await helper.UploadFileAsync(UploadChunkKb);
                    break;
                case SyncAction.DownloadReplaceLocal:
                    if (syncMode == SyncMode.Upload)
                    {
                        break;
                    }

                    // Pending renames are applied before the replacement download.
                    await helper.ExecuteRenamesAsync();
                    await helper.DownloadFileAsync(MakeBackupWhenReplacingFiles);
                    break;
                case SyncAction.NoChange:
                    await helper.ExecuteRenamesAsync();
                    break;
            }

            if (executeDefault)
            {
                helper.ExecuteDefault();
            }
        }

        /// <summary>
        /// A default value marks the entry as a folder task rather than a file.
        /// </summary>
        private void AddAwaitOperation(Task t)
        {
            fileOperations.TryAdd(t, default);
        }

        /// <summary>
        /// The path is recorded before the move runs, so it is marked even if Execute throws.
        /// </summary>
        private void ExecuteMove(IFolderMoveExecutor move)
        {
            visitedFolders.TryAdd(move.FullPath, default);
            move.Execute();
        }

        /// <summary>
        /// Syncs one folder, then queues its subfolders. A non-root folder, one with a
        /// parentFolderId, first reconciles its name and parent with the server. Its files are
        /// synced next, and the synchronizer state is saved after the subfolder tasks are queued,
        /// without waiting for them to finish.
        /// </summary>
        private async Task SyncFolderAsync(
            ISyncLocalFolderInfo localFolder,
            SyncMode syncMode,
            string parentFolderId,
            bool queryRemoteFolder)
        {
            if (ConnectivityTest)
            {
                Utils.TraceInformation("Not performing folder sync for a connectivity test");
                return;
            }

            // A path already visited or moved to in this pass is skipped.
            if (!visitedFolders.TryAdd(localFolder.FolderPath, default))
            {
                // We've encountered a loop.
                return;
            }

            var folderId = localFolder.RemoteFolder.Id;
            // Subfolders fetch fresh server info so renames and moves made since the parent
            // listing are seen.
            var remoteFolderInfo =
                queryRemoteFolder ? await API.GetFolderInfoAsync(folderId) : localFolder.RemoteFolder;
            if (!string.IsNullOrEmpty(parentFolderId))
            {
                var renameTask = Task.CompletedTask;
                var remoteName = localFolder.RemoteFolder?.Name;
                var localFolderName = localFolder.Name;
                // Compares the recorded name with the local and server names. With recorded A,
                // local B and server A, the server folder is renamed to B. With recorded A, local
                // A and server C, the local folder is renamed to C.
                if (localFolderName != remoteFolderInfo.Name)
                {
                    if (!string.IsNullOrEmpty(remoteName) && localFolderName != remoteName)
                    {
                        // The server rename runs in the background and the info is re-fetched on
                        // success; the task is awaited only after the parent handling below.
                        renameTask = Task.Run(() =>
                                    API.RenameFolderAsync(folderId, localFolderName))
                            .ContinueWith(async t =>
                            {
                                if (t.IsCompletedSuccessfully)
                                {
                                    remoteFolderInfo = await API.GetFolderInfoAsync(folderId);
                                }
                                else
                                {
                                    Utils.LogError(t.Exception);
                                }
                            }).Unwrap();
                    }
                    else
                    {
                        Utils.ExecuteAndLogError(
                            () => ExecuteMove(localFolder
                                .Rename(remoteFolderInfo.Name)));
                        // Because a failed local rename is only logged, the info takes the name
                        // the folder really has on disk.
                        localFolder.Refresh();
                        remoteFolderInfo.UpdateName(localFolder.Name);
                    }
                }

                var incomingParentFolderID = remoteFolderInfo.ParentFolderId;
                // If the server parent equals the saved parent, the folder was moved locally and
                // the move is sent to the server; otherwise the local folder follows the server's
                // parent.
                if (incomingParentFolderID != parentFolderId)
                {
                    var localFolderInfo = FolderInfoProvider.ReadRemoteFolderInfo(localFolder);
                    if (incomingParentFolderID == localFolderInfo.ParentFolderId)
                    {
                        await
                            Utils.ExecuteTaskAndLogError(async () =>
                            {
                                await API.MoveFolderAsync(folderId, parentFolderId);
                                remoteFolderInfo.ParentFolderId = parentFolderId;
                            });
                    }
                    else
                    {
                        // Until the local move is done, the state keeps the local parent, so a
                        // later sync tries the move again.
                        remoteFolderInfo.ParentFolderId = parentFolderId;
                        await Utils.ExecuteTaskAndLogError(async () =>
                        {
                            // If the server's new parent is not known locally, the error is traced
                            // and the folder stays where it is.
                            var parentFolder = await GetLocalFolderByIdAsync(incomingParentFolderID);
                            if (parentFolder != null)
                            {
                                ExecuteMove(localFolder.Move(parentFolder));
                                remoteFolderInfo.ParentFolderId = parentFolder.RemoteFolder.Id;
                            }
                            else
                            {
                                Utils.TraceError(
                                    $"Unable to move folder {remoteFolderInfo.Id}/{remoteFolderInfo.Name} to folder id {incomingParentFolderID} as it's not available; if it's a newly created folder at the server, sync again.");
                            }
                        });
                    }
                }

                await renameTask;
            }

            // Download mode uses no local enumerator, so local-only files and subfolders are
            // ignored.
            var fileEnumerator = 
                syncMode != SyncMode.Download ? localFolder.CreateFileEnumerator() : null;
            var fileSynchronizer = FolderInfoProvider
                .CreateFolderSynchronizer(localFolder, remoteFolderInfo);
            // The synchronizer takes in the server state before files are matched against it.
            fileSynchronizer.UpdateState(remoteFolderInfo);
            await AddFilesAsync(fileSynchronizer, fileEnumerator, remoteFolderInfo.Id, syncMode);

            localFolder.RemoteFolder = remoteFolderInfo;
            // Records the id so ExecuteDeleteRemoteFoldersAsync will not delete it.
            knownLocalFolders.TryAdd(remoteFolderInfo.Id, localFolder);

            // Lets local subfolder names be matched against the server's subfolders under both
            // comparers.
            var serverCache =
                new FolderInfoCache(remoteFolderInfo, FileSystem.LocalFileNameComparer);

            foreach (var moveCandidate in fileSynchronizer
                .GetMappedLocalFolders(OkDownloadSubfolder))
            {
                // Marking the folder visited keeps it out of the local enumeration below.
                fileEnumerator?.MarkVisited(moveCandidate);
                // A folder deleted on the server is removed locally only if empty, and is not
                // walked.
                if (moveCandidate.RemoteFolder.IsDeleted)
                {
                    if (moveCandidate.Exists)
                    {
                        // Attempt to delete the local folder
                        moveCandidate.DeleteIfEmpty();
                    }

                    continue;
                }

                AddAwaitOperation(
                    SyncFolderAsync(moveCandidate, syncMode, remoteFolderInfo.Id, true));
            }

            if (fileEnumerator != null)
            {
                // Handles the local subfolders not mapped above. One with saved remote info is
                // walked with that info. Otherwise it is matched by server name: a deleted
                // same-named server folder is renamed to a free name, and if no match exists a
                // server folder is created; the local folder is then linked to that entry.
                foreach (var localSubFolder in fileEnumerator.EnumerateFolders())
                {
                    var subfolderInfo = FolderInfoProvider.GetRemoteFolderInfo(localSubFolder);
                    if (subfolderInfo.RemoteFolderInfo.Moniker != null)
                    {
                        localSubFolder.RemoteFolder = subfolderInfo.RemoteFolderInfo;
                        AddAwaitOperation(
                            SyncFolderAsync(localSubFolder, syncMode, remoteFolderInfo.Id, true));
                        continue;
                    }

                    var localName = FolderInfoProvider.ServerFolderName(localSubFolder);
                    var checkRemoteInfo = serverCache.Find(localName);

                    if (checkRemoteInfo != null)
                    {
                        if (checkRemoteInfo.IsDeleted)
                        {
                            var newName = serverCache.FindUniqueName(checkRemoteInfo.Name,
                                checkRemoteInfo.UpdatedAt);
                            await API.RenameFolderAsync(checkRemoteInfo.Id, newName);
                            // The moniker is copied out, renamed and written back so the entry
                            // carries the new name.
                            var moniker = checkRemoteInfo.Moniker;
                            moniker.Name = newName;
                            checkRemoteInfo.Moniker = moniker;
                        }
                    }
                    else
                    {
                        checkRemoteInfo =
                            await API.CreateFolderAsync(remoteFolderInfo.Id, localName);
                    }

                    localSubFolder.RemoteFolder = checkRemoteInfo;
                    AddAwaitOperation(
                        SyncFolderAsync(localSubFolder, syncMode, remoteFolderInfo.Id, true));
                }
            }

            // Saved after the subfolder tasks are queued, not after they finish.
            fileSynchronizer.SaveState();
        }

        /// <summary>
        /// Looks up a folder's server subfolders by name: first case-insensitively, then with the
        /// local file system's comparer. If names collide under a comparer, the first subfolder
        /// listed wins, and a null Folders list gives an empty cache.
        /// </summary>
        private class FolderInfoCache
        {
            private readonly Dictionary<string, RemoteFolderInfo> subFoldersByNameServer;

            private readonly Dictionary<string, RemoteFolderInfo>
                subFoldersByNameLocalFileSystem;

            public FolderInfoCache(RemoteFolderInfo source, StringComparer fileSystemComparer)
            {
                subFoldersByNameServer = new Dictionary<string, RemoteFolderInfo>(StringComparer.OrdinalIgnoreCase);
                subFoldersByNameLocalFileSystem = new Dictionary<string, RemoteFolderInfo>(
                    fileSystemComparer);
                foreach (var subFolder in Utils.EmptyIfNull(source.Folders))
                {
                    subFoldersByNameServer.TryAdd(subFolder.Name, subFolder);
                    subFoldersByNameLocalFileSystem.TryAdd(subFolder.Name, subFolder);
                }
            }

            public RemoteFolderInfo Find(string name)
            {
                if (!subFoldersByNameServer.TryGetValue(name, out var value))
                {
                    if (!subFoldersByNameLocalFileSystem.TryGetValue(name, out value))
                    {
                        value = null;
                    }
                }

                return value;
            }

            /// <summary>
            /// Returns the first generated candidate found in neither dictionary and throws if
            /// every candidate is taken. The chosen name is not added to the cache, so a second
            /// call can return the same name.
            /// </summary>
            public string FindUniqueName(string originalName, DateTime? dateUpdated)
            {
                var names = FileWriter.GenerateFileNameCopies(
                    originalName,
                    dateUpdated);
                foreach (var name in names)
                {
                    if (!subFoldersByNameLocalFileSystem.ContainsKey(name) &&
                        !subFoldersByNameServer.ContainsKey(name))
                    {
                        return name;
                    }
                }

                throw new InvalidOperationException("Unable to find a new name");
            }
        }
    }
}
