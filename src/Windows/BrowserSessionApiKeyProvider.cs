using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelveNor.Wcf;

namespace SelveNor.Windows
{
    /// <summary>
    /// Gets an API key through the server's sign-in page in the system's default browser: the
    /// page is opened with a loopback callback address, and the sign-in sends the key there.
    /// </summary>
    public sealed class BrowserSessionApiKeyProvider : ISessionApiKeyProvider
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

        private HttpListener listener;
        private Uri signInUri;

        public string ApiKey { get; private set; }

        public void SetUri(Uri uri)
        {
            signInUri = uri;
        }

        /// <summary>
        /// Listens on a free loopback port and opens the sign-in page with
        /// ?callback=that address.
        /// </summary>
        public void OpenExternalWindow()
        {
            var port = GetFreePort();
            var callback = Utils.FormatInvariant($"http://127.0.0.1:{port}/callback/");
            listener = new HttpListener();
            listener.Prefixes.Add(callback);
            listener.Start();

            var page = new UriBuilder(signInUri) { Query = "callback=" + Uri.EscapeDataString(callback) }.Uri;
            using (Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true }))
            {
            }
        }

        /// <summary>
        /// Waits for the callback; ApiKey is its api_key, or null when the sign-in gave none or
        /// nothing came in time.
        /// </summary>
        public void Run()
        {
            var contextTask = listener.GetContextAsync();
            if (!contextTask.Wait(Timeout))
            {
                return;
            }
            var context = contextTask.Result;
            var key = context.Request.QueryString["api_key"];
            ApiKey = string.IsNullOrEmpty(key) ? null : key;
            var text = Encoding.UTF8.GetBytes(ApiKey != null
                ? "Signed in. You can close this window."
                : "Sign-in failed: " + context.Request.QueryString["error"]);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(text, 0, text.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        private static int GetFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
