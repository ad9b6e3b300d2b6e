namespace SelveNor.FileSystem
{
    /// <summary>
    /// One change of the server's log.
    /// </summary>
    public class RemoteDiskLogEntry
    {
        /// <summary>
        /// Entry ids sort in the order of the changes.
        /// </summary>
        public string ID { get; set; }

        public RemoteDiskLogAction Action { get; set; }

        public RemoteDiskLogType LogType { get; set; }

        /// <summary>
        /// The folder, or the folder that holds the file.
        /// </summary>
        public string FolderID { get; set; }

        public string FileID { get; set; }

        /// <summary>
        /// The new name of a rename, or the target folder id of a move.
        /// </summary>
        public string Item { get; set; }

        /// <summary>
        /// The old name of a file rename.
        /// </summary>
        public string Item2 { get; set; }
    }
}
