/*
 * Builds the bodies of the message, file-request and API-key calls with the content encoder's
 * serializer and posts them through ExecuteRequestPostAsync, which returns the text at the given
 * result path. SendMessageAsync resolves the attachment ids first, writes them into the message,
 * and confirms each one through ConfirmAttachmentUsage only after the server has accepted the
 * message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    public partial class Uploader
    {
        /// <summary>
        /// Sends the message with the attachments that ResolveAttachments gives for
        /// attachmentIds; returns the message's id.
        /// </summary>
        public async Task<string> SendMessageAsync(SendMessageInfo message, SendMessageOptions options, IEnumerable<string> attachmentIds)
        {
            // The ids are materialized once, so the same list is written into the body and later
            // confirmed, even if ResolveAttachments returns a lazy sequence.
            var attachments = ResolveAttachments(attachmentIds).ToArray();
            // The serializer is disposed inside this callback, before ExecuteRequestWithLoginAsync
            // reads the writer's text. Anything it writes on disposal is therefore part of the
            // body.
            var id = await ExecuteRequestPostAsync(ApiUrls.Message, "message/id", writer =>
            {
                using (var serializer = Services.ContentEncoder.CreateContentSerializer("message", writer))
                {
                    // Each list repeats its field name once per address, so two To recipients give
                    // two "to" fields.
                    WriteFields(serializer, "to", message.RecipientsTo);
                    WriteFields(serializer, "cc", message.RecipientsCc);
                    WriteFields(serializer, "bcc", message.RecipientsBcc);
                    WriteFields(serializer, "attachment", attachments);
                    serializer.WriteField("from", message.Sender);
                    serializer.WriteField("subject", message.Subject);
                    serializer.WriteField("body", message.HtmlBody);
                    serializer.WriteField("expires_at", options.ExpiresAt);
                    serializer.WriteField("expires_after_downloads", options.ExpiresAfterDownloads);
                    // This is null when no SecureOption is set; otherwise it is the option's
                    // ToString text.
                    serializer.WriteField("secure", options.SecureOption?.ToString());
                    // Only NotifyAllRecipients sends true; every other mode sends false.
                    serializer.WriteField("notify", options.NotifyRecipients == NotifyRecipientMode.NotifyAllRecipients);
                }
            });
            // This is reached only after a successful POST. A refused request throws out of
            // ExecuteRequestPostAsync, and then no attachment is confirmed.
            foreach (var attachmentId in attachments)
            {
                ConfirmAttachmentUsage(attachmentId);
            }
            return id;
        }

        /// <summary>
        /// Creates a request for files from the request's recipient; returns its url.
        /// </summary>
        public Task<string> CreateFileRequestAsync(FileRequestParameters request)
        {
            // Returns the text of the answer's file_request/url element.
            return ExecuteRequestPostAsync(ApiUrls.FileRequest, "file_request/url", writer =>
            {
                using (var serializer = Services.ContentEncoder.CreateContentSerializer("file_request", writer))
                {
                    serializer.WriteField("to", request.Recipient);
                    serializer.WriteField("subject", request.Subject);
                    serializer.WriteField("message", request.Message);
                    serializer.WriteField("send_email", request.SendEmail);
                    serializer.WriteField("expires_at", request.ExpiresAt);
                    serializer.WriteField("bcc_myself", request.BccMyself);
                    serializer.WriteField("multiuse", request.Multiuse);
                }
            });
        }

        /// <summary>
        /// The API key of the user with this e-mail; the server gives it to administrators only.
        /// </summary>
        public Task<string> GetApiKeyForEmailAsync(string email)
        {
            // The e-mail is posted in a user element, and the result is read from user/api_key.
            return ExecuteRequestPostAsync(ApiUrls.UserApiKey, "user/api_key", writer =>
            {
                using (var serializer = Services.ContentEncoder.CreateContentSerializer("user", writer))
                {
                    serializer.WriteField("email", email);
                }
            });
        }

        /// <summary>
        /// Writes one field per value, each under the same name.
        /// </summary>
        private static void WriteFields(IContentSerializer serializer, string name, IEnumerable<string> values)
        {
            foreach (var value in Utils.EmptyIfNull(values))
            {
                serializer.WriteField(name, value);
            }
        }
    }
}
