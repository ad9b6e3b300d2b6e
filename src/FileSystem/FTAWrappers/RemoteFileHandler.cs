/*
 * Ties one server file id, and for uploads the upload id from RemoteDiskParser.StartUploadAsync,
 * to the parser's chunk upload and file read calls. Download handlers are built with a null upload
 * id, so only their read path uses server state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SelveNor.RestApi;

namespace SelveNor.FileSystem.FTAWrappers
{
    /// <summary>
    /// One server file's upload (its chunks may be sent at once, in any order) or download.
    /// </summary>
    internal class RemoteFileHandler : IRemoteFileHandler
    {
        private readonly RemoteDiskParser parser;
        private readonly string fileId;
        private readonly string uploadId;

        public RemoteFileHandler(RemoteDiskParser parser, string fileId, string uploadId)
        {
            this.parser = parser;
            this.fileId = fileId;
            this.uploadId = uploadId;
        }

        public Task<RemoteFileInfo> WriteToRemoteAsync(UploadChunkInfo? chunk, Stream content)
        {
            // A null chunk sends the content as chunk 0 of 1, a whole-file upload.
            return parser.UploadChunkAsync(uploadId, chunk?.ChunkNumber ?? 0, chunk?.ChunksCount ?? 1, content);
        }

        public Task ReadFromRemoteAsync(long position, Func<Stream, Task> read)
        {
            return parser.ReadFileAsync(fileId, position, read);
        }
    }
}
