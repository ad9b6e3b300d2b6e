using System;
using System.Threading.Tasks;
using SelveNor.Wcf;

namespace SelveNor.Fta
{
    public partial class UploaderWorker
    {
        public Task<UploadedAttachmentInfo> GetAttachmentFileDropInfoAsync(string attachmentId) => throw new NotImplementedException();

        public Task DeleteAttachmentsInMessageAsync(string messageId) => throw new NotImplementedException();
    }
}
