namespace SelveNor.Fta
{
    /// <summary>
    /// Figures of an upload in progress.
    /// </summary>
    public class UploadStatistics
    {
        public int ChunksCount { get; set; }

        /// <summary>
        /// Chunks sent in this run; a resumed upload skips those the server has.
        /// </summary>
        public int ChunksSent { get; set; }
    }
}
