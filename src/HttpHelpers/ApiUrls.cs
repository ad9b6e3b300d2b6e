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
        /// GET: the account's received messages (?hours=N or ?since=UTC time); "/{id}" one of
        /// them, "/{id}/attachments" its attachments (DELETE).
        /// </summary>
        public const string Inbox = "/inbox";

        /// <summary>
        /// POST &lt;filedrop&gt; under a drop's upload key: delivers its uploads to the drop's
        /// owner; "/attachment/{id}" is the state of one of them.
        /// </summary>
        public const string FileDrop = "/filedrop";
    }
}
