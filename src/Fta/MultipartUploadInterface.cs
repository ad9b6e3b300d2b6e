/*
 * Sends one chunk as the "file" part of a multipart POST to the attachment's chunk address. It
 * goes through the Uploader's request path with the API key, so a refused upload throws
 * UploadException.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using HttpMethod = SelveNor.HttpHelpers.HttpMethod;

namespace SelveNor.Fta
{
    /// <summary>
    /// POSTs the bytes as the "file" part of a multipart/form-data body.
    /// </summary>
    public class MultipartUploadInterface : IUploadInterface
    {
        public Task UploadChunkAsync(Uploader uploader, string attachmentId, int index, Stream content, string fileName)
        {
            var body = new MultipartFormDataContent { { new StreamContent(content), "file", fileName } };
            return uploader.ExecuteRequestAsync(uploader.BuildUri(ApiUrls.AttachmentChunk(attachmentId, index)), HttpMethod.Post, body, false);
        }
    }
}
