using System;
using System.Threading.Tasks;
using SelveNor.Wcf;

namespace SelveNor.Fta
{
    public partial class UploaderWorker
    {
        private readonly Uploader uploader;

        public UploaderWorker(Uploader uploader)
        {
            this.uploader = uploader;
        }

        public Task<string> UploadAttachmentAsync(UploadAttachmentSession session, UploadAttachmentCallback callback) => throw new NotImplementedException();

        public Task<UploadedAttachmentInfo> GetAttachmentInfoAsync(string attachmentId) => throw new NotImplementedException();

        public Task<string[]> ValidateRecipientsAsync(string[] recipients) => throw new NotImplementedException();
    }
}
