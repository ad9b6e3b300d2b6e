using SelveNor.Settings;
using System;

namespace SelveNor
{
    /// <summary>
    /// Simlpified version of SettingsProvider used when we have a static settings instance
    /// </summary>
    internal class SettingsProviderStatic : ISettingsProvider
    {
        /// <summary>
        /// Replaced wholesale by Save(SharedSettings); CurrentSettings returns whatever instance
        /// was stored last, with no copy made.
        /// </summary>
        private SharedSettings settings;
        public SettingsProviderStatic(SharedSettings settings)
        {
            this.settings = settings;
        }

        public SharedSettings CurrentSettings { get => settings; }
        /// <summary>
        /// This is never used in static implementation
        /// </summary>
        public ISettingsProviderWorker SettingsWorker => throw new NotSupportedException();

        /// <summary>
        /// This is never used in static implementation
        /// </summary>
        public ISharedDataProvider SharedDataProvider => throw new NotSupportedException();

        /// <summary>
        /// pointless but doesn't hurt just in case someone expects notifications
        /// </summary>
        public event EventHandler Saved;

        /// <summary>
        /// pointless but doesn't hurt just in case someone expects notifications
        /// </summary>
        public void Save()
        {
            Saved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Deliberately empty: server responses never alter settings held by this provider.
        /// </summary>
        public void UpdateFromServerResponse(SelveNor.HttpHelpers.IContentEncodingService encodingService, SelveNor.HttpHelpers.HttpResponseData rawData, Uri requestUri)
        {
            //  Do nothing - configuration can't be updated if it comes from static sources.
        }

        /// <summary>
        /// Swaps the held instance and then raises Saved, so listeners reading CurrentSettings in
        /// the handler see the new settings.
        /// </summary>
        public void Save(SharedSettings settings)
        {
            this.settings = settings;
            Save();
        }
    }
}
