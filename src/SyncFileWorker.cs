using SelveNor.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SelveNor
{
    /// <summary>
    /// Local sync file info
    /// </summary>
    internal struct SyncFileInfo
    {
        /// <summary>
        /// Local file info (guaranteed to be synced locally)
        /// </summary>
        public ISyncLocalFileInfo LocalFile { get; set; }
        /// <summary>
        /// Remote server file info - cannot be null. If remote file doesn't exist, the <see cref="RemoteFileInfo.IsDeleted"/> would be set to true
        /// </summary>
        public RemoteFileInfo RemoteFile { get => LocalFile.FileInfo.MappedInfo; }
        /// <summary>
        /// Folder synchronizer this file belongs to
        /// </summary>
        public IFolderSynchronizer Synchronizer { get; set; }
    }

    /// <summary>
    /// Class which does single file synchronization
    /// </summary>
    internal sealed class SyncFileWorker : IDisposable
    {
        /// <summary>
        /// This scanner allows to upload/download files and obtain things like RemoteDiskObject
        /// </summary>
        private readonly ISyncWorkerScanner Scanner;

        /// <summary>
        /// Current local file system
        /// </summary>
        private readonly ILocalFileSystem FileSystem;

        /// <summary>
        /// Provides info on local file system objects from the scanner and allows to perform some operations on the file system
        /// </summary>
        private readonly ILocalFolderInfoProvider FolderInfoProvider;

        /// <summary>
        /// The local synchronization file info
        /// </summary>
        private readonly SyncFileInfo syncFileInfo;

        /// <summary>
        /// Current synchronization mode
        /// </summary>
        private readonly SyncMode syncMode;

        /// <summary>
        /// Worker performing operations on the local file
        /// </summary>
        private readonly IUpdateFileWorker updateFileWorker;

        /// <summary>
        /// Constructor
        /// </summary>
        public SyncFileWorker(ISyncWorkerScanner scanner, ILocalFileSystem fileSystem, ILocalFolderInfoProvider folderInfoProvider, SyncFileInfo syncFileInfo, SyncMode syncMode)
        {
            this.Scanner = scanner;
            this.FileSystem = fileSystem;
            this.FolderInfoProvider = folderInfoProvider;
            this.syncFileInfo = syncFileInfo;
            this.syncMode = syncMode;
            // Uses targetFileInfo, which reads syncFileInfo, so syncFileInfo must be assigned on
            // the line above before this call.
            this.updateFileWorker = folderInfoProvider.CreateUpdateFileWorker(targetFileInfo);
        }
        public void Dispose()
        {
            updateFileWorker.Dispose();
        }

        /// <summary>
        /// Current folder path
        /// </summary>
        private ISyncLocalFileInfo targetFileInfo { get => syncFileInfo.LocalFile; }
        /// <summary>
        /// Current remote file
        /// </summary>
        private RemoteFileInfo remoteFile { get => syncFileInfo.RemoteFile; }


        /// <summary>
        /// Detect the synchronization action
        /// </summary>
        public async Task<SyncAction> DetectActionAsync()
        {
            // The worker's proposal is checked again against the mode below; an action the mode
            // forbids is logged and turned into NullAction rather than thrown.
            SyncAction action = await updateFileWorker.DetectSyncActionAsync(syncMode);
            bool prohibited = false;
            switch(syncMode)
            {
                case SyncMode.DownloadOnly:
                    // Download-only must never change the server, so uploads and server-side
                    // deletes are suppressed.
                    if(action == SyncAction.Upload || action == SyncAction.DeleteRemote)
                    {
                        prohibited = true;
                    }
                    break;
                case SyncMode.UploadOnly:
                    // Upload-only must never change local files, so downloads and local deletes
                    // are suppressed.
                    if (action == SyncAction.Download || action == SyncAction.DeleteLocal)
                    {
                        prohibited = true;
                    }
                    break;
            }
            if(prohibited)
            {
                Utils.TraceInformation($"PROHIBITED ACTION {action} for {targetFileInfo.FolderPath}/{targetFileInfo.FileInfo.FileName} and mode {syncMode}; taking no action instead.");
                return SyncAction.NullAction;
            }
            else
            {
                Utils.TraceVerbose(() => $"For {targetFileInfo.FolderPath}/{targetFileInfo.FileInfo.FileName}, action {action}");
            }
            return action;
        }

        public Task<RemoteFileInfo> ExecuteUploadFile(int uploadChunkKb)
        {
            // Uploads as a new server file: only the folder and local name are carried over, not
            // the remote Id, so the server assigns identity.
            return UploadFileAsync(syncFileInfo.Synchronizer, updateFileWorker, targetFileInfo, new RemoteFileInfo()
            {
                FolderId = remoteFile.FolderId,
                Moniker = new RemoteMoniker()
                {
                    Name = targetFileInfo.FileInfo.FileName,
                }
            }, uploadChunkKb);
        }
        public void ExecuteDeleteLocal()
        {
            // The lock is released first; deleting a file still held open can fail on Windows.
            updateFileWorker.ReleaseFileLock();
            targetFileInfo.Delete();
        }
        public bool PerformUnrecoverableDeletes { get; set; }
        public async Task ExecuteDeleteRemoteAsync()
        {
            await Scanner.RemoteAPI.DeleteFileAsync(syncFileInfo.RemoteFile.FolderId, syncFileInfo.RemoteFile.Id, this.PerformUnrecoverableDeletes);
            // Marked only after the server call returns, so a failed delete leaves the remote file
            // flagged as present.
            remoteFile.IsDeleted = true;
        }

        private void UpdateLinkedState(RemoteFileInfo remoteFileInfo)
        {
            syncFileInfo.Synchronizer.SaveState(targetFileInfo.FileInfo, remoteFileInfo);
        }

        /// <summary>
        /// Perform the default operation (SaveLinked)
        /// </summary>
        public void ExecuteDefault()
        {
            UpdateLinkedState(remoteFile);
        }

        /// <summary>
        /// Perform operation Ignore - remeove the synchronized state
        /// </summary>
        public void BreakSyncLink()
        {
            // Passing null clears the saved link, so the next pass treats the pair as unrelated.
            UpdateLinkedState(null);
        }

        /// <summary>
        /// Perform operation ReplaceLinked - replace the synchronized state
        /// </summary>
        public void ReplaceSyncLink(RemoteFileInfo remoteFileInfo)
        {
            // Null is reserved for BreakSyncLink; replacing with null would silently drop the
            // link.
            if(remoteFileInfo == null)
            {
                throw new ArgumentNullException(nameof(remoteFileInfo));
            }
            UpdateLinkedState(remoteFileInfo);
        }

        /// <summary>
        /// Perform renames, local and remote
        /// </summary>
        public async Task ExecuteRenamesAsync()
        {
            string localFileName = targetFileInfo.FileInfo.FileName;
            if (!FileSystem.LocalFileNameComparer.Equals(remoteFile.Name, localFileName))
            {
                // A non-empty last-synced name that differs from the current local name means the
                // user renamed locally, so the server follows; otherwise the server name wins and
                // the local file is renamed.
                string oldTargetName = targetFileInfo.LastSyncFileInfo?.Name;
                // If something was already synced before, then apply rename to the server
                if( !string.IsNullOrEmpty(oldTargetName) && !FileSystem.LocalFileNameComparer.Equals(oldTargetName, localFileName) )
                {
                    if (syncMode != SyncMode.DownloadOnly)
                    {
                        RemoteFileInfo newRemoteFile = await RenameServerFileAsync(localFileName);
                        if (newRemoteFile != null)
                        {
                            syncFileInfo.Synchronizer.SaveState(targetFileInfo.FileInfo, newRemoteFile);
                        }
                    }
                }
                // Otherwise apply rename to the local file
                else if( syncMode != SyncMode.UploadOnly )
                {
                    // On Windows we need to close the file for renaming to succeed
                    updateFileWorker.ReleaseFileLock();
                    if( FolderInfoProvider.Rename(targetFileInfo, remoteFile.Name) )
                    {
                        Utils.TraceInformation($"Renamed locally {syncFileInfo.LocalFile.FolderPath}/{syncFileInfo.LocalFile.FileInfo.FileName} into {remoteFile.Name}");
                        // Refreshed before saving so the stored state records the new local name.
                        targetFileInfo.Refresh();
                        syncFileInfo.Synchronizer.SaveState(targetFileInfo.FileInfo, remoteFile);
                    }
                }
            }
        }

        public Task<RemoteFileInfo> UploadFileAsync(int uploadChunkInKb)
        {
            return UploadFileAsync(syncFileInfo.Synchronizer, updateFileWorker, targetFileInfo, remoteFile, uploadChunkInKb);
        }

        /// <summary>
        /// Upload a file to the server
        /// </summary>
        /// <returns></returns>
        private async Task<RemoteFileInfo> UploadFileAsync(IFolderSynchronizer folderSynchronizer, IUpdateFileWorker updateFileWorker, ISyncLocalFileInfo targetFileInfo, RemoteFileInfo remoteFile, int uploadChunkKb)
        {
            var remoteFileHandler = await Scanner.StartUploadAsync(remoteFile);

            // Create a list of tasks so we can initiate all chunk uploads and then await till all of them are complete
            List<Task<RemoteFileInfo>> concurrentUploads = new List<Task<RemoteFileInfo>>();
            long fileSize = targetFileInfo.FileInfo.FileSize;
            // Chunk size in bytes, e.g. 512 KB gives 524288.
            int fullChunkSize = uploadChunkKb * 1024;
            // Always one more than the number of whole chunks: 1,200,000 bytes at 524288 gives 2 +
            // 1 = 3, and an exact multiple like 1048576 also gives 3, the last chunk empty. A file
            // smaller than one chunk gives 1 and goes as a single non-chunked upload.
            int totalChunks = (int)(fileSize / fullChunkSize) + 1;
            int chunkCount = 0;
            // Uses <= so the final, possibly empty, tail range is also sent; this yields exactly
            // totalChunks iterations.
            for (long position = 0; position <= fileSize; position += fullChunkSize)
            {
                // ChunkNumber is zero-based and increments only when chunking.
                UploadChunkInfo? partInfo = totalChunks <= 1 ? null : new UploadChunkInfo()
                {
                    ChunkSize = fullChunkSize,
                    ChunksCount = totalChunks,
                    ChunkNumber = chunkCount++
                };
                // This is the non-chunked upload
                var stream = partInfo == null ? updateFileWorker.RewindFileStream() : updateFileWorker.OpenStream(position, Math.Min(position + fullChunkSize, fileSize));
                concurrentUploads.Add(remoteFileHandler.WriteToRemoteAsync(partInfo, stream));
            }
            // All chunks are started before any is awaited, so they upload concurrently; any
            // failing chunk faults WhenAll and no state is saved.
            await Task.WhenAll(concurrentUploads);
            Utils.TraceInformation("Uploaded " + syncFileInfo.LocalFile.FolderPath + "/" + syncFileInfo.LocalFile.FileInfo.FileName);

            // Only some chunk responses may carry the file info; the first with a non-empty Id is
            // taken.
            var uploadedFile = concurrentUploads.Select(r => r.Result).Where(r => !string.IsNullOrEmpty(r?.Id)).FirstOrDefault();
            if(uploadedFile != null)
            {
                folderSynchronizer.SaveState(targetFileInfo.FileInfo, uploadedFile);
            }
            else
            {
                // With no Id returned there is nothing to link, so failing keeps the sync state
                // unchanged.
                throw new InvalidOperationException("Server didn't return info for uploaded file " + remoteFile.FolderId + "/" + remoteFile.Name);
            }
            return uploadedFile;
        }

        public async Task<RemoteFileInfo> RenameServerFileAsync(string localFileName)
        {
            // Returns null when names already match, and the caller then skips saving state.
            if (syncFileInfo.RemoteFile.Name != localFileName)
            {
                await Scanner.RemoteAPI.RenameFileAsync(syncFileInfo.RemoteFile.FolderId, syncFileInfo.RemoteFile.Id, localFileName);
                Utils.TraceInformation($"Renamed at the server {syncFileInfo.LocalFile.FolderPath}/{syncFileInfo.LocalFile.FileInfo.FileName} into {localFileName}");
                // Only the name changes in the returned info; the Id and folder are kept.
                return syncFileInfo.RemoteFile.CloneWithName(localFileName);
            }
            return null;
        }

        public Task DownloadFileAsync(bool makeBackup)
        {
            // The local file is about to be overwritten, so its lock must be released first.
            updateFileWorker.ReleaseFileLock();
            return DownloadFileAsync(targetFileInfo, null, makeBackup);
        }

        /// <summary>
        /// Download a file from the server
        /// </summary>
        /// <returns></returns>
        public async Task DownloadFileAsync(ISyncLocalFileInfo localInfo, RemoteFileInfo remoteInfo, bool makeBackup = false)
        {
            IFolderSynchronizer folderSynchronizer = syncFileInfo.Synchronizer;
            if(remoteInfo == null)
            {
                // Null means download the remote file this worker is linked to.
                remoteInfo = remoteFile;
            }
            folderSynchronizer.BeforeDownloadingFile( localInfo.FileInfo);
            using (IFileWriter writer = FolderInfoProvider.CreateFileWriter(localInfo))
            {
                var remoteFileHandler = await Scanner.StartDownloadAsync(remoteInfo);
                await remoteFileHandler.ReadFromRemoteAsync(0, async s =>
                {
                    // The whole remote content is copied into the writer's stream; the local file
                    // is only replaced at Confirm.
                    using (Stream targetStream = writer.Create(true))
                    {
                        await s.CopyToAsync(targetStream);
                    }
                });
                // Confirm runs only after the copy completes, so a failed download never replaces
                // the existing file.
                writer.Confirm(makeBackup, true);
                localInfo.Refresh();
                Utils.TraceInformation("Downloaded " + localInfo.FileInfo.FileName + " into " + localInfo.FolderPath);
                // State is saved after Refresh so it records the file's post-download size and
                // times.
                folderSynchronizer.SaveState(localInfo.FileInfo, remoteInfo);
            }
        }
    }
}
