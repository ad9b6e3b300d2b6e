namespace SelveNor.Settings
{
    /// <summary>
    /// Reads and writes the stored settings for a settings provider.
    /// </summary>
    public interface ISettingsProviderWorker
    {
        void Load(SharedSettings settings);

        void Save(SharedSettings settings);
    }
}
