/*
 * Decides one file's sync action from three states: the local file now, its server file now
 * (MappedInfo) and the server file at the last sync. It also opens read streams over the file for
 * uploads, either the whole file or a byte range. Each stream is tracked so that ReleaseFileLock
 * or Dispose closes them all at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Decides what a file's sync does and reads the file for uploads.
    /// </summary>
    internal sealed class UpdateFileWorker : IUpdateFileWorker
    {
        private readonly SyncLocalFileInfo file;
        private readonly List<Stream> streams = new();

        public UpdateFileWorker(SyncLocalFileInfo file)
        {
            this.file = file;
        }

        /// <summary>
        /// Never synced: the side that has the file wins, and two different files keep both.
        /// Synced before: a side changed or deleted since then is taken over by the other one,
        /// a file changed on both sides keeps both, and a deletion loses against a change.
        /// </summary>
        public async Task<SyncAction> DetectSyncActionAsync(SyncMode syncMode)
        {
            var remote = file.FileInfo.MappedInfo;
            // A server file counts as present only if it is not deleted and has an id;
            // RemoteFileInfo.Missing gives neither.
            var remoteExists = !remote.IsDeleted && !string.IsNullOrEmpty(remote.Id);
            var last = file.LastSyncFileInfo;
            if (last == null)
            {
                if (!remoteExists || !file.Exists)
                {
                    // For example, a server file with no local copy downloads, a local file with
                    // no server copy uploads, and when neither side exists nothing changes.
                    return remoteExists ? SyncAction.Download : file.Exists ? SyncAction.Upload : SyncAction.NoChange;
                }
                return await file.DetectDifferentContent(remote) ? SyncAction.DownloadNewName : SyncAction.Download;
            }
            var localChanged = file.Exists && await file.DetectDifferentContent(last);
            // The server side counts as changed by size or checksum only; a new UpdatedAt alone is
            // not a change.
            var remoteChanged = remoteExists && (remote.Size != last.Size || remote.Checksum != last.Checksum);
            if (!file.Exists)
            {
                // If the local file is gone and the server file is gone too, the result is
                // DeleteLocal. A server change wins over the local deletion and downloads.
                // Otherwise the deletion goes to the server.
                return !remoteExists ? SyncAction.DeleteLocal : remoteChanged ? SyncAction.Download : SyncAction.DeleteRemote;
            }
            if (!remoteExists)
            {
                return localChanged ? SyncAction.Upload : SyncAction.DeleteLocal;
            }
            if (localChanged)
            {
                return remoteChanged ? SyncAction.DownloadNewName : SyncAction.Upload;
            }
            return remoteChanged ? SyncAction.Download : SyncAction.NoChange;
        }

        public void ReleaseFileLock()
        {
            // The lock keeps Track and ReleaseFileLock from changing the list at the same time.
            lock (streams)
            {
                streams.ForEach(s => s.Dispose());
                streams.Clear();
            }
        }

        public Stream RewindFileStream() => Track(Open());

        public Stream OpenStream(long start, long end)
        {
            var stream = Open();
            stream.Position = start;
            return Track(new SegmentStream(stream, end));
        }

        public void Dispose() => ReleaseFileLock();

        /// <summary>
        /// Sharing ReadWrite and Delete lets other programs keep writing, renaming or deleting the
        /// file while an upload reads it.
        /// </summary>
        private FileStream Open() => new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        private Stream Track(Stream stream)
        {
            lock (streams)
            {
                streams.Add(stream);
            }
            return stream;
        }

        /// <summary>
        /// Reads the file up to end.
        /// </summary>
        private sealed class SegmentStream : Stream
        {
            private readonly FileStream source;
            private readonly long end;

            public SegmentStream(FileStream source, long end)
            {
                this.source = source;
                this.end = end;
            }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            public override long Length => throw new NotSupportedException();

            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            /// <summary>
            /// The count is cut to the bytes left before end. With end 100 at position 90, a
            /// 4096-byte request reads at most 10 bytes, and at or past end it reads 0, which ends
            /// the stream.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => source.Read(buffer, offset, (int)Math.Min(count, Math.Max(0, end - source.Position)));

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    source.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
