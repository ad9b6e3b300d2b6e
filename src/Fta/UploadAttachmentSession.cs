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
    }
}
