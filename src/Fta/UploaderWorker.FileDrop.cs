using System;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using SelveNor.Wcf;

namespace SelveNor.Fta
{
    public partial class UploaderWorker
    {
        /// <summary>
        /// The state of an attachment uploaded under a FileDrop's key.
        /// </summary>
        public Task<UploadedAttachmentInfo> GetAttachmentFileDropInfoAsync(string attachmentId)
        {
            return GetAttachmentInfoAsync(attachmentId);
        }

        /// <summary>
        /// Deletes the attachments of a received message on the server.
        /// </summary>
        public Task DeleteAttachmentsInMessageAsync(string messageId)
        {
            return uploader.ExecuteRequestWithLoginAsync(ApiUrls.Inbox + "/" + Uri.EscapeDataString(messageId) + "/attachments", HttpMethod.Delete, null, false);
        }
    }
}
