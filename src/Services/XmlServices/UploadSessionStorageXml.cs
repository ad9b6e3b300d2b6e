using System;
using SelveNor.Fta;

namespace SelveNor.Services.XmlServices
{
    public class UploadSessionStorageXml : IUploadAttachmentState
    {
        /// <summary>
        /// Called with each session that starts.
        /// </summary>
        public Action<UploadAttachmentSession> OnSessionStarted { get; set; }

        public UploadAttachmentSession CreateNewSession(string filePath) => throw new NotImplementedException();

        public UploadAttachmentSession PickOrCreateSession(string filePath, string alias, bool stateless) => throw new NotImplementedException();

        public void DropAttachment(string attachmentId) => throw new NotImplementedException();
    }
}
