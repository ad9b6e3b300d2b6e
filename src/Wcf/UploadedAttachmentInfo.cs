namespace SelveNor.Wcf
{
    /// <summary>
    /// The server's processing state of an uploaded attachment.
    /// </summary>
    public class UploadedAttachmentInfo
    {
        /// <summary>
        /// Null when the server reports no processing state.
        /// </summary>
        public bool? IsProcessed { get; set; }

        public bool? IsInfected { get; set; }

        public string ScanInfoMessage { get; set; }
    }
}
