using System.IO;
using System.Threading.Tasks;

namespace SelveNor.Fta
{
    /// <summary>
    /// How file content is sent to the server.
    /// </summary>
    public interface IUploadInterface
    {
        /// <summary>
        /// Sends content as the chunk at index of the attachment; fileName names it where the
        /// encoding has a place for it.
        /// </summary>
        Task UploadChunkAsync(Uploader uploader, string attachmentId, int index, Stream content, string fileName);
    }
}
