namespace SelveNor.Fta
{
    /// <summary>
    /// Reports an upload's progress.
    /// </summary>
    public delegate void UploadAttachmentCallback(FilePositionInfo fileInfo, UploadStatistics stats);
}
