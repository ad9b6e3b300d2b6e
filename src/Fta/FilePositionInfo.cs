namespace SelveNor.Fta
{
    public class FilePositionInfo
    {
        /// <summary>
        /// Bytes of the file on the server so far.
        /// </summary>
        public long ChunkUploadedBytes { get; set; }

        public long FileLength { get; set; }
    }
}
