namespace SelveNor.FileSystem
{
    /// <summary>
    /// What the sync of one file does.
    /// </summary>
    public enum SyncAction
    {
        NullAction,
        NoChange,
        Upload,
        DownloadReplaceLocal,
        Download = DownloadReplaceLocal,
        /// <summary>
        /// Changed on both sides: the server copy comes down under a copy name.
        /// </summary>
        DownloadNewName,
        DeleteLocal,
        DeleteRemote,
    }
}
