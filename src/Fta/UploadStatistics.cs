namespace SelveNor.Fta
{
    /// <summary>
    /// Figures of an upload in progress.
    /// </summary>
    public class UploadStatistics
    {
    }
}
