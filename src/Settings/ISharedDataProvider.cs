namespace SelveNor.Settings
{
    /// <summary>
    /// Named values kept for the user between runs.
    /// </summary>
    public interface ISharedDataProvider
    {
        string GetValue(string name);

        void SetValue(string name, string value);
    }
}
