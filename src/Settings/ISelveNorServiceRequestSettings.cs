using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// What a request to the server needs: the server's address and the API key.
    /// </summary>
    public interface ISelveNorServiceRequestSettings
    {
        Uri ResolveUri();

        string ResolvedApiKey { get; }

        /// <summary>
        /// Server answers don't change these settings.
        /// </summary>
        bool IsNotUpdateable { get; set; }
    }
}
