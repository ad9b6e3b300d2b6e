using System;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Gets an API key through the server's sign-in page in the user's browser.
    /// </summary>
    public interface ISessionApiKeyProvider : IDisposable
    {
        /// <summary>
        /// The sign-in page.
        /// </summary>
        void SetUri(Uri uri);

        void OpenExternalWindow();

        /// <summary>
        /// Waits until the sign-in has come back.
        /// </summary>
        void Run();

        /// <summary>
        /// The key the sign-in gave; null when it gave none.
        /// </summary>
        string ApiKey { get; }
    }
}
