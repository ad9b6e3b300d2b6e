namespace SelveNor.Fta
{
    /// <summary>
    /// One file's upload.
    /// </summary>
    public class UploadAttachmentSession
    {
        public string FilePath { get; set; }

        public string FileAlias { get; set; }

        public long ChunkLengthInBytes { get; set; }

        /// <summary>
        /// No state is kept for a resume.
        /// </summary>
        public bool IsStatelessUpload { get; set; }

        /// <summary>
        /// The server's attachment of this upload; null until it is created.
        /// </summary>
        public string AttachmentId { get; set; }

        /// <summary>
        /// The chunk length the upload began with (0: in one piece); a resume keeps it.
        /// </summary>
        public long StartedChunkLength { get; set; }
    }
}
