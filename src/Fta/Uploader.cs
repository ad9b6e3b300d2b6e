/*
 * Sends every API request of the client. It builds the address from the selected settings' base
 * URL and the API root, adds the API key as Basic credentials unless the call is anonymous, sends
 * through one lazily created HttpClient, and turns connection failures and refused statuses into
 * UploadException. The services' request settings take precedence over the settings provider's
 * current ones. The virtual hooks let a subclass choose and track the attachments that messages
 * use, and Dispose releases the HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using SelveNor.HttpHelpers;
using SelveNor.Services;
using SelveNor.Settings;
using HttpMethod = SelveNor.HttpHelpers.HttpMethod;

namespace SelveNor.Fta
{
    /// <summary>
    /// The client of the server's API: requests with the API key, the server's settings and the
    /// logon. The calls of each job are in the other parts of this class.
    /// </summary>
    public partial class Uploader : IDisposable
    {
        /// <summary>
        /// GetHttpClient creates this on the first send, and it is reused for every request until
        /// Dispose.
        /// </summary>
        private HttpClient httpClient;

        public Uploader(IClassFactory factory)
        {
            Factory = factory;
            // The services and the settings provider both come from the factory. SettingsProvider
            // can be replaced later, and SelectedSettings reads it again on every request.
            Services = factory.CreatePolicy<UploaderServices>();
            SettingsProvider = factory.CreatePolicy<ISettingsProvider>();
        }

        public IClassFactory Factory { get; }

        public UploaderServices Services { get; }

        public ISettingsProvider SettingsProvider { get; set; }

        public IUploadAttachmentState UploadStateFactory => Services.UploadStateFactory;

        /// <summary>
        /// The server and key of the requests.
        /// </summary>
        protected ISelveNorServiceRequestSettings SelectedSettings => Services.RequestSettings ?? SettingsProvider.CurrentSettings;

        /// <summary>
        /// Reads the account's settings from the server into the settings provider, and saves
        /// them unless NoAutoSaveSettings is set.
        /// </summary>
        public async Task InitAsync()
        {
            try
            {
                // The settings are read with the API key. A refused or unreachable server throws
                // UploadException from SendAsync.
                var response = await ExecuteRequestWithLoginAsync(ApiUrls.Settings, HttpMethod.Get, null, false);
                SettingsProvider.UpdateFromServerResponse(Services.ContentEncoder, response, BuildUri(ApiUrls.Settings));
            }
            catch (UploadException ex) when (Services.TolerateReadSettingsFailure)
            {
                // With TolerateReadSettingsFailure set, a failed read is traced and logged, and
                // the stored settings stay in use.
                Utils.Trace(ex);
                await LogVerboseAsync("Unable to read settings from the server, using the stored ones: " + ex.Message);
                // Returning here also skips Save, so nothing is written over the stored settings.
                return;
            }

            if (!Services.NoAutoSaveSettings)
            {
                SettingsProvider.Save();
            }
        }

        /// <summary>
        /// Logs on with the settings' user name and the password; the user's API key becomes
        /// the settings' key.
        /// </summary>
        public async Task CheckLogOnAsync(SharedSettings settings, string password)
        {
            // This is checked before any request, so an empty name or password never reaches the
            // server. The error code matches the one a 401 would give.
            if (string.IsNullOrEmpty(settings.UserName) || string.IsNullOrEmpty(password))
            {
                throw new UploadException("Specify both the user name (/u) and the password (/p) to log on", HttpErrorCode.InvalidUsernamePassword);
            }
            // The logon is sent anonymously (the last argument is true), so no key goes along;
            // only the e-mail and password in the body identify the user.
            var key = await ExecuteRequestPostAsync(ApiUrls.SessionLogon, "logon/api_key", writer =>
            {
                using (var serializer = Services.ContentEncoder.CreateContentSerializer("logon", writer))
                {
                    serializer.WriteField("email", settings.UserName);
                    serializer.WriteField("password", password);
                }
            }, true);
            // The one-time key is cleared and the new key is stored as the persisted one. Nothing
            // here saves the settings.
            settings.OnetimeApiKey = null;
            settings.PersistedApiKey = key;
        }

        /// <summary>
        /// Downloads uri into the stream that createTarget opens; the key goes along when the
        /// address is on this server.
        /// </summary>
        public async Task DownloadFileAsync(Uri uri, Func<Stream> createTarget)
        {
            using (var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri))
            {
                // The key goes only to addresses under the selected base, as Uri.IsBaseOf checks:
                // same scheme, host and port, with a path below the base's. A download from
                // anywhere else goes without credentials.
                var baseUri = SelectedSettings.ResolveUri();
                if (baseUri != null && baseUri.IsBaseOf(uri))
                {
                    AddCredentials(request);
                }
                // ResponseHeadersRead lets the body stream into the target instead of being
                // buffered whole. createTarget is called only after SendAsync has returned the
                // response.
                using (var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, new HttpReader()))
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = createTarget())
                {
                    await source.CopyToAsync(target);
                }
            }
        }

        /// <summary>
        /// The absolute address of an API path.
        /// </summary>
        public Uri BuildUri(string path)
        {
            // Throws instead of returning null when no base URL is set, so every API call fails
            // early with the same message.
            var baseUri = SelectedSettings.ResolveUri()
                ?? throw new UploadException("The server's address is not set; use /url", HttpErrorCode.ErrorConnectingToServer);
            // The root and path are joined as a relative address and resolved against the base by
            // the Uri rules.
            return new Uri(baseUri, ApiUrls.Root + path);
        }

        /// <summary>
        /// POSTs the body that writeContent writes and returns the text of the answer's element
        /// at resultPath.
        /// </summary>
        protected internal async Task<string> ExecuteRequestPostAsync(string path, string resultPath, Action<TextWriter> writeContent, bool anonymous = false)
        {
            var response = await ExecuteRequestWithLoginAsync(path, HttpMethod.Post, writeContent, anonymous);
            // ReadValue picks the text of the element at resultPath, such as attachment/id.
            return Services.ContentEncoder.ReadValue(response.Content, resultPath);
        }

        /// <summary>
        /// Sends a request to an API path, with the API key unless anonymous; writeContent, when
        /// given, writes the body. An answer that configure's ExpectHttpStatus doesn't accept
        /// throws UploadException.
        /// </summary>
        protected internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(string path, HttpMethod method, Action<TextWriter> writeContent, bool anonymous, Action<HttpReader> configure = null)
        {
            // With no writeContent there is no body, as for the GETs and DELETEs of the client.
            HttpContent content = null;
            if (writeContent != null)
            {
                var body = new StringWriter();
                writeContent(body);
                // The whole body is built in memory first, then sent as UTF-8 with the encoder's
                // content type.
                content = new StringContent(body.ToString(), Encoding.UTF8, Services.ContentEncoder.ContentType);
            }
            // This method is not async, so writeContent and BuildUri run before the returned task
            // exists. A missing base URL therefore throws straight to the caller instead of
            // faulting the task.
            return ExecuteRequestAsync(BuildUri(path), method, content, anonymous, configure);
        }

        /// <summary>
        /// Sends content to uri; see ExecuteRequestWithLoginAsync.
        /// </summary>
        protected internal async Task<HttpResponseData> ExecuteRequestAsync(Uri uri, HttpMethod method, HttpContent content, bool anonymous, Action<HttpReader> configure = null)
        {
            var reader = new HttpReader();
            // configure can widen what the reader accepts, such as a 404, before SendAsync checks
            // the status.
            configure?.Invoke(reader);
            // Disposing the request also disposes its content, including a stream handed in by an
            // IUploadInterface.
            using (var request = new HttpRequestMessage(ToHttpMethod(method), uri) { Content = content })
            {
                if (!anonymous)
                {
                    AddCredentials(request);
                }
                // ResponseContentRead buffers the whole body before SendAsync returns. The
                // response is disposed on return, so only the status and the text leave this
                // method.
                using (var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, reader))
                {
                    return new HttpResponseData
                    {
                        StatusCode = response.StatusCode,
                        Content = await response.Content.ReadAsStringAsync(),
                    };
                }
            }
        }

        private void AddCredentials(HttpRequestMessage request)
        {
            // An empty key adds no header, and the request goes without credentials.
            var key = SelectedSettings.ResolvedApiKey;
            if (!string.IsNullOrEmpty(key))
            {
                // The key is the Basic user name and 'x' is the password, so the header carries
                // base64 of the UTF-8 text key + ":x".
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":x")));
            }
        }

        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completion, HttpReader reader)
        {
            // Each request is logged as its method and full address before it is sent.
            await LogVerboseAsync(Utils.FormatInvariant($"{request.Method} {request.RequestUri}"));
            HttpResponseMessage response;
            try
            {
                response = await GetHttpClient().SendAsync(request, completion);
            }
            catch (HttpRequestException ex)
            {
                // A network failure becomes ErrorConnectingToServer. The message names only the
                // scheme, host and port of the address.
                throw new UploadException(Utils.FormatInvariant($"Unable to connect to the server {request.RequestUri.GetLeftPart(UriPartial.Authority)}: {ex.Message}"), HttpErrorCode.ErrorConnectingToServer, ex);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its timeout, 10 minutes as set in GetHttpClient, with
                // TaskCanceledException, so a timeout gets the same code as a connection failure.
                throw new UploadException(Utils.FormatInvariant($"The server {request.RequestUri.GetLeftPart(UriPartial.Authority)} did not answer in time"), HttpErrorCode.ErrorConnectingToServer, ex);
            }

            // Any 2xx passes. A 404 also passes when the reader expects NotFoundOrSuccess, and the
            // caller then checks the status itself, as GetAttachmentAsync does.
            if (response.IsSuccessStatusCode ||
                (reader.ExpectHttpStatus == ExpectHttpStatus.NotFoundOrSuccess && response.StatusCode == HttpStatusCode.NotFound))
            {
                return response;
            }

            using (response)
            {
                // The refused body is read before the response is disposed and becomes the
                // exception's message or its fallback.
                throw CreateException(response.StatusCode, await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// The error of a refused request: the server's &lt;errors&gt; texts, or its status.
        /// </summary>
        internal static UploadException CreateException(HttpStatusCode status, string content)
        {
            HttpErrorCode code;
            // A 401 maps to InvalidUsernamePassword, also for a wrong API key. Every status from
            // 500 up maps to ServerError, and others, such as 400 or 409, map to Unknown.
            switch ((int)status)
            {
                case 401: code = HttpErrorCode.InvalidUsernamePassword; break;
                case 403: code = HttpErrorCode.Forbidden; break;
                case 404: code = HttpErrorCode.NotFound; break;
                case 422: code = HttpErrorCode.ValidationFailed; break;
                default: code = (int)status >= 500 ? HttpErrorCode.ServerError : HttpErrorCode.Unknown; break;
            }

            string message = null;
            try
            {
                // Error elements anywhere in the tree, the root included, are joined. Two errors
                // "Name missing" and "Size too large" give "Name missing; Size too large".
                var errors = System.Xml.Linq.XElement.Parse(content).DescendantsAndSelf("error").Select(e => e.Value).ToArray();
                if (errors.Length > 0)
                {
                    message = string.Join("; ", errors);
                }
            }
            catch (XmlException)
            {
                // not an error document
            }
            // When there are no error elements, or the body is not XML (an empty body included),
            // the status is used, as in "The server answered 503 ServiceUnavailable".
            message ??= Utils.FormatInvariant($"The server answered {(int)status} {status}");
            return new UploadException(message, code);
        }

        /// <summary>
        /// Get is the fallback for any other value of the enum.
        /// </summary>
        private static System.Net.Http.HttpMethod ToHttpMethod(HttpMethod method)
        {
            switch (method)
            {
                case HttpMethod.Post: return System.Net.Http.HttpMethod.Post;
                case HttpMethod.Put: return System.Net.Http.HttpMethod.Put;
                case HttpMethod.Delete: return System.Net.Http.HttpMethod.Delete;
                default: return System.Net.Http.HttpMethod.Get;
            }
        }

        private HttpClient GetHttpClient()
        {
            if (httpClient == null)
            {
                var handler = new HttpClientHandler();
                if (Utils.EnvironmentInfo?.AllowInsecureHttps == true)
                {
                    handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }
                // The 10-minute timeout covers each whole request, including the upload of one
                // chunk. Exceeding it surfaces as the "did not answer in time" error in SendAsync.
                httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
            }
            return httpClient;
        }

        protected Task LogVerboseAsync(string message)
        {
            // With no logger configured, nothing is logged and a completed task is returned.
            return Services.VerboseLogger?.Invoke(message) ?? Task.CompletedTask;
        }

        /// <summary>
        /// The attachments a message takes; sourceAttachments as given here.
        /// </summary>
        protected virtual IEnumerable<string> ResolveAttachments(IEnumerable<string> sourceAttachments)
        {
            // By default the ids pass through unchanged. A subclass may substitute or filter them
            // before SendMessageAsync writes them.
            return sourceAttachments;
        }

        /// <summary>
        /// Called for each attachment a sent message used.
        /// </summary>
        protected virtual void ConfirmAttachmentUsage(string attachmentId)
        {
        }

        /// <summary>
        /// Called when an upload gave an attachment id.
        /// </summary>
        protected virtual void OnAttachmentUploaded(string attachmentId)
        {
        }

        /// <summary>
        /// Lets UploaderWorker, which is outside this class, reach the protected hook.
        /// </summary>
        internal void NotifyAttachmentUploaded(string attachmentId)
        {
            OnAttachmentUploaded(attachmentId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the HttpClient is released. Setting the field to null means a later send would
        /// create a new client.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                httpClient?.Dispose();
                httpClient = null;
            }
        }
    }
}
