using System;
using System.IO;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// One file transfer with the server.
    /// </summary>
    public interface IRemoteFileHandler
    {
        /// <summary>
        /// Sends the stream as the whole file (chunk null) or as one of its chunks; the answer
        /// has the server file once it is complete.
        /// </summary>
        Task<RemoteFileInfo> WriteToRemoteAsync(UploadChunkInfo? chunk, Stream content);

        /// <summary>
        /// Hands the file's content from position to read.
        /// </summary>
        Task ReadFromRemoteAsync(long position, Func<Stream, Task> read);
    }
}
