namespace SelveNor.FileSystem
{
    /// <summary>
    /// Which chunk of a chunked upload is sent (ChunkNumber from 0).
    /// </summary>
    public struct UploadChunkInfo
    {
        public int ChunkSize { get; set; }

        public int ChunksCount { get; set; }

        public int ChunkNumber { get; set; }
    }
}
