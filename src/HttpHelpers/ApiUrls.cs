using System.Globalization;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// The server's API paths, under "api" on the server's address.
    /// </summary>
    public static class ApiUrls
    {
        public const string Root = "api";

        /// <summary>
        /// GET: the account's server settings.
        /// </summary>
        public const string Settings = "/settings";

        /// <summary>
        /// POST &lt;logon&gt; with email and password, without a key: the user's API key.
        /// </summary>
        public const string SessionLogon = "/session";

        /// <summary>
        /// Uploaded attachments; "/{id}" is one of them.
        /// </summary>
        public const string SessionAttachment = "/attachment";

        /// <summary>
        /// PUT (raw bytes) or POST (multipart/form-data, part "file"): one chunk of an
        /// attachment's content.
        /// </summary>
        public static string AttachmentChunk(string attachmentId, int index)
        {
            return SessionAttachment + "/" + attachmentId + "/chunk/" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// POST &lt;message&gt;: sends a message; answers its id.
        /// </summary>
        public const string Message = "/message";

        /// <summary>
        /// POST &lt;recipients&gt; with email fields: the &lt;invalid&gt; ones, with the reason.
        /// </summary>
        public const string ValidateRecipients = "/recipients/validate";

        /// <summary>
        /// POST &lt;file_request&gt;: answers the request's url.
        /// </summary>
        public const string FileRequest = "/filerequest";

        /// <summary>
        /// POST &lt;user&gt; with an email, as an administrator: that user's API key.
        /// </summary>
        public const string UserApiKey = "/apikey";

        /// <summary>
        /// GET: the account's received messages (?hours=N or ?since=UTC time); "/{id}" one of
        /// them, "/{id}/attachments" its attachments (DELETE).
        /// </summary>
        public const string Inbox = "/inbox";
    }
}
