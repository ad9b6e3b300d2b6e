namespace SelveNor.Settings
{
    /// <summary>
    /// A settings provider that can be told not to write its store.
    /// </summary>
    public interface ISettingsNoSave
    {
        bool NoSave { get; set; }
    }
}
