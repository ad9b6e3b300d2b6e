using System;
using System.Diagnostics;
using SelveNor.HttpHelpers;
using SelveNor.Settings.ValueProviders;

namespace SelveNor.Settings
{
    /// <summary>
    /// The settings provider of a normal run: the server, user name and API key are read from
    /// the user's store when it is made, and written back by Save unless NoSave is set.
    /// </summary>
    public class SettingsProvider : ISettingsProvider, ISettingsNoSave
    {
        private readonly SharedSettingsRegistryValueProvider store = new SharedSettingsRegistryValueProvider();
        private SharedSettings settings = new SharedSettings();

        public SettingsProvider()
        {
            store.Load(settings);
        }

        public SharedSettings CurrentSettings => settings;

        public ISettingsProviderWorker SettingsWorker => store;

        public ISharedDataProvider SharedDataProvider => store;

        /// <summary>
        /// Only a run with /save writes the store.
        /// </summary>
        public bool NoSave { get; set; } = true;

        public event EventHandler Saved;

        public void Save()
        {
            if (NoSave)
            {
                return;
            }
            store.Save(settings);
            Saved?.Invoke(this, EventArgs.Empty);
        }

        public void Save(SharedSettings settings)
        {
            this.settings = settings;
            Save();
        }

        /// <summary>
        /// The server's limits replace the current ones, unless the settings are marked
        /// IsNotUpdateable.
        /// </summary>
        public void UpdateFromServerResponse(IContentEncodingService encodingService, HttpResponseData rawData, Uri requestUri)
        {
            if (settings.IsNotUpdateable)
            {
                return;
            }
            settings.ApplyServerSettings(encodingService.Parse(rawData.Content));
            Trace.TraceInformation("Settings read from {0}", requestUri);
        }
    }
}
