using System;
using System.IO;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Writes a downloaded file to a temporary file that replaces the local one at Confirm.
    /// </summary>
    public interface IFileWriter : IDisposable
    {
        Stream Create(bool overwrite);

        void Confirm(bool makeBackup, bool overwrite);
    }
}
