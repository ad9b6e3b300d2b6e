namespace SelveNor.FileSystem
{
    /// <summary>
    /// What a sync may change: u (Upload), d (Download) or b (UploadOrDownload).
    /// </summary>
    public enum SyncMode
    {
        None,
        /// <summary>
        /// Local changes go to the server; nothing comes down.
        /// </summary>
        Upload,
        UploadOnly = Upload,
        /// <summary>
        /// Server changes come down; nothing goes up.
        /// </summary>
        Download,
        DownloadOnly = Download,
        UploadOrDownload,
        /// <summary>
        /// Both ways, keeping folders that were created on the server.
        /// </summary>
        UploadMirrorServer,
    }
}
