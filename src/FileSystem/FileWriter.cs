using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Writes a download to a temporary ".lf" file beside the target; Confirm puts it in place.
    /// </summary>
    public sealed class FileWriter : IFileWriter
    {
        private readonly string path;
        private readonly string tempPath;

        public FileWriter(string path)
        {
            this.path = path;
            tempPath = Path.Combine(Path.GetDirectoryName(path), ".lfdownload-" + Path.GetFileName(path));
        }

        public Stream Create(bool overwrite) => new FileStream(tempPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);

        /// <summary>
        /// With makeBackup, a file already there keeps its content under a copy name.
        /// </summary>
        public void Confirm(bool makeBackup, bool overwrite)
        {
            if (makeBackup && File.Exists(path))
            {
                var backup = GenerateFileNameCopies(Path.GetFileName(path), File.GetLastWriteTimeUtc(path))
                    .Select(n => Path.Combine(Path.GetDirectoryName(path), n))
                    .First(p => !File.Exists(p));
                File.Move(path, backup);
            }
            File.Move(tempPath, path, overwrite);
        }

        public void Dispose() => FileUtils.DeleteIfExistsWithLockRetries(tempPath);

        /// <summary>
        /// "name (date).ext", then "name (date 2).ext" and on; "copy" stands for a missing date.
        /// </summary>
        public static IEnumerable<string> GenerateFileNameCopies(string originalName, DateTime? dateUpdated)
        {
            var name = Path.GetFileNameWithoutExtension(originalName);
            var extension = Path.GetExtension(originalName);
            var stamp = dateUpdated?.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) ?? "copy";
            yield return string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", name, stamp, extension);
            for (var i = 2; i <= 100; i++)
            {
                yield return string.Format(CultureInfo.InvariantCulture, "{0} ({1} {2}){3}", name, stamp, i, extension);
            }
        }
    }
}
