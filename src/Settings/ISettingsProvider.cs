using System;
using SelveNor.HttpHelpers;

namespace SelveNor.Settings
{
    /// <summary>
    /// Holds the current settings, saves them and applies what the server says.
    /// </summary>
    public interface ISettingsProvider
    {
        SharedSettings CurrentSettings { get; }

        ISettingsProviderWorker SettingsWorker { get; }

        ISharedDataProvider SharedDataProvider { get; }

        event EventHandler Saved;

        void Save();

        void Save(SharedSettings settings);

        /// <summary>
        /// Applies the server's settings answer (rawData, from requestUri) to CurrentSettings.
        /// </summary>
        void UpdateFromServerResponse(IContentEncodingService encodingService, HttpResponseData rawData, Uri requestUri);
    }
}
