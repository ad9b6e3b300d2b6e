namespace SelveNor
{
    /// <summary>
    /// Options of a FileLink; null options are left to the server's policy.
    /// </summary>
    public struct FileLinkParameters
    {
        public string Password { get; set; }

        public bool? RequireAuthentication { get; set; }

        public bool? RequestDownloadReceipt { get; set; }
    }
}
