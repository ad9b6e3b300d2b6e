using System;
using System.IO;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Works on one local file of a sync.
    /// </summary>
    public interface IUpdateFileWorker : IDisposable
    {
        /// <summary>
        /// Compares both sides with their state at the last sync.
        /// </summary>
        Task<SyncAction> DetectSyncActionAsync(SyncMode syncMode);

        void ReleaseFileLock();

        /// <summary>
        /// The whole file, from its start.
        /// </summary>
        Stream RewindFileStream();

        /// <summary>
        /// The bytes from start to end (not included).
        /// </summary>
        Stream OpenStream(long start, long end);
    }
}
