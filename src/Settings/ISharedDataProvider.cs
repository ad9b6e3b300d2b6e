namespace SelveNor.Settings
{
    /// <summary>
    /// Named values kept for the user between runs.
    /// </summary>
    public interface ISharedDataProvider
    {
    }
}
