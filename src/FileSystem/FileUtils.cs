/*
 * Runs a file action again only when it fails with an IOException that IsLocked reads as a lock or
 * sharing conflict. Both versions share the limits: at most 10 attempts, 200 ms apart, so a held
 * file is waited on for about 1.8 s (9 delays) before the last attempt's exception escapes. Any
 * other exception escapes at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// File operations that are tried again while another process holds the file.
    /// </summary>
    public static class FileUtils
    {
        private const int Retries = 10;
        private const int RetryDelayMs = 200;

        public static void DeleteIfExistsWithLockRetries(string path)
        {
            ExecuteWithLockRetries(() =>
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            });
        }

        public static void ExecuteWithLockRetries(Action action)
        {
            // The filter stops matching at attempt 10, so that attempt's exception propagates to
            // the caller.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException ex) when (attempt < Retries && IsLocked(ex))
                {
                    Thread.Sleep(RetryDelayMs);
                }
            }
        }

        public static async Task ExecuteWithLockRetriesAsync(Func<Task> action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (IOException ex) when (attempt < Retries && IsLocked(ex))
                {
                    // Task.Delay waits without blocking a thread, unlike Thread.Sleep in the sync
                    // version.
                    await Task.Delay(RetryDelayMs);
                }
            }
        }

        /// <summary>
        /// A sharing or lock violation (Windows HRESULTs 0x80070020 and 0x80070021), or
        /// EAGAIN/EWOULDBLOCK where files are locked with flock.
        /// </summary>
        private static bool IsLocked(IOException ex)
        {
            // The low 16 bits carry the system error code, e.g. 0x80070020 & 0xFFFF = 32.
            var code = ex.HResult & 0xFFFF;
            // The message-text fallback excludes not-found exceptions, so a missing file or folder
            // is never retried.
            return code == 32 || code == 33 || code == 11 || ex is not FileNotFoundException && ex is not DirectoryNotFoundException && ex.Message.Contains("used by another process", StringComparison.OrdinalIgnoreCase);
        }
    }
}
