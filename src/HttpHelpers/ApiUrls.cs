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

        /// <summary>
        /// Sync shares: POST &lt;share&gt; with a name creates one and answers its id.
        /// </summary>
        public const string Shares = "/shares";

        /// <summary>
        /// DELETE: the share, named by its id or its name (as in the paths below).
        /// </summary>
        public const string Share = "/shares/{0}";

        /// <summary>
        /// POST: the share's deleted folders and files are removed for good.
        /// </summary>
        public const string SharePurge = "/shares/{0}/purge";

        /// <summary>
        /// GET: the share's top folder with its subfolders and files.
        /// </summary>
        public const string ShareRootFolder = "/shares/{0}/folders/root";

        /// <summary>
        /// A share's folder: GET it with its subfolders and files (deleted ones flagged), POST
        /// &lt;folder&gt; with a name makes a subfolder, PUT &lt;folder&gt; with a name or parent_id
        /// renames or moves it, DELETE (?permanent=true) deletes it.
        /// </summary>
        public const string ShareFolder = "/shares/{0}/folders/{1}";

        /// <summary>
        /// A file of a share's folder: PUT &lt;file&gt; with a name renames it, DELETE deletes it.
        /// </summary>
        public const string ShareFile = "/shares/{0}/folders/{1}/files/{2}";

        /// <summary>
        /// GET: a share file's content.
        /// </summary>
        public const string ShareFileContent = "/shares/{0}/files/{1}/content";

        /// <summary>
        /// POST &lt;upload&gt; with folder_id and name (a new file) or file_id (a new version):
        /// the upload's id.
        /// </summary>
        public const string ShareUploads = "/shares/{0}/uploads";

        /// <summary>
        /// PUT: chunk {2} of {3} of upload {1}, in any order; the answer is the &lt;file&gt; once
        /// every chunk is there.
        /// </summary>
        public const string ShareUploadChunk = "/shares/{0}/uploads/{1}?chunk={2}&chunks={3}";

        /// <summary>
        /// GET: the share's change log after an entry id or a yyyyMMdd date, oldest first.
        /// </summary>
        public const string ShareLog = "/shares/{0}/log?after={1}";
    }
}
