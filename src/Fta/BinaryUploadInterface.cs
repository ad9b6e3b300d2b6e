/*
 * Sends one chunk of an attachment as a raw octet-stream PUT to that chunk's URL, through the
 * uploader's request method.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using HttpMethod = SelveNor.HttpHelpers.HttpMethod;

namespace SelveNor.Fta
{
    /// <summary>
    /// PUTs the bytes as the request body.
    /// </summary>
    public class BinaryUploadInterface : IUploadInterface
    {
        public Task UploadChunkAsync(Uploader uploader, string attachmentId, int index, Stream content, string fileName)
        {
            var body = new StreamContent(content);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The chunk is located by attachment id and index in the URL, and the stream is sent
            // from its current position.
            return uploader.ExecuteRequestAsync(uploader.BuildUri(ApiUrls.AttachmentChunk(attachmentId, index)), HttpMethod.Put, body, false);
        }
    }
}
