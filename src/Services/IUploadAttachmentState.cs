using SelveNor.Fta;

namespace SelveNor.Services
{
    /// <summary>
    /// Creates upload sessions and keeps the state of chunked ones, so an interrupted upload can
    /// resume.
    /// </summary>
    public interface IUploadAttachmentState
    {
        UploadAttachmentSession CreateNewSession(string filePath);

        /// <summary>
        /// The stored session of this file and alias, or a new one.
        /// </summary>
        UploadAttachmentSession PickOrCreateSession(string filePath, string alias, bool stateless);

        /// <summary>
        /// Keeps the session so its upload can resume; a stateless one is not kept.
        /// </summary>
        void SaveSession(UploadAttachmentSession session);

        /// <summary>
        /// Forgets the state of an attachment.
        /// </summary>
        void DropAttachment(string attachmentId);
    }
}
