/*
 * Maps sync-share operations onto the server's REST paths and parses the XML answers into folder,
 * file and log objects. SetConnectionConfig must run first: it stores the share id and base
 * address and builds the Uploader, whose server and one-time key every later request uses. Most
 * operations go through SendAsync, which writes optional fields under a root element, sends the
 * request with login and parses the answer. Chunk uploads and content reads call the Uploader
 * directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using SelveNor.FileSystem;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.SyncProcessor;
using HttpMethod = SelveNor.HttpHelpers.HttpMethod;

namespace SelveNor.RestApi
{
    /// <summary>
    /// A server share through the REST API, with the server, key and share of the connection.
    /// Refused requests throw UploadException.
    /// </summary>
    public class RemoteDiskParser : IRemoteDiskAPI
    {
        /// <summary>
        /// Null until SetConnectionConfig runs; each request method depends on it.
        /// </summary>
        private Uploader uploader;
        private Uri baseUri;

        public string ShareId { get; private set; }

        /// <summary>
        /// SHA-256 in lowercase hex of the base address and the share id joined by a newline, so a
        /// change in either gives a different value.
        /// </summary>
        public string ConnectionHashInfo => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(baseUri + "\n" + ShareId)));

        public void SetConnectionConfig(RemoteDiskConnectionInfo connectionInfo)
        {
            var info = connectionInfo.RemoteDiskInfo;
            ShareId = info.ShareId;
            baseUri = info.BaseUri;
            // A new Uploader is built on each call, so a later configuration replaces the earlier
            // server and key.
            uploader = new Uploader(ClassFactory.Instance);
            uploader.Services.RequestSettings = new SharedSettings { DefaultBaseUrl = info.BaseUri.AbsoluteUri, OnetimeApiKey = info.ApiKey, IsNotUpdateable = true };
        }

        public async Task<RemoteFolderInfo> GetRootFolderInfoAsync()
        {
            return ParseFolder(await SendAsync(SharePath(ApiUrls.ShareRootFolder), HttpMethod.Get));
        }

        public async Task<RemoteFolderInfo> GetFolderInfoAsync(string folderId)
        {
            // With notFoundOk a 404 counts as success and SendAsync yields null, so a missing
            // folder returns null instead of throwing.
            var folder = await SendAsync(SharePath(ApiUrls.ShareFolder, folderId), HttpMethod.Get, notFoundOk: true);
            return folder == null ? null : ParseFolder(folder);
        }

        public async Task<RemoteFolderInfo> CreateFolderAsync(string parentFolderId, string name)
        {
            // POST on the parent's folder path creates the subfolder; the answer is parsed as the
            // new folder.
            return ParseFolder(await SendAsync(SharePath(ApiUrls.ShareFolder, parentFolderId), HttpMethod.Post, "folder", s => s.WriteField("name", name)));
        }

        public Task RenameFolderAsync(string folderId, string newName)
        {
            return SendAsync(SharePath(ApiUrls.ShareFolder, folderId), HttpMethod.Put, "folder", s => s.WriteField("name", newName));
        }

        public Task MoveFolderAsync(string folderId, string newParentFolderId)
        {
            return SendAsync(SharePath(ApiUrls.ShareFolder, folderId), HttpMethod.Put, "folder", s => s.WriteField("parent_id", newParentFolderId));
        }

        public Task DeleteFolderAsync(string folderId, bool permanent)
        {
            // A 404 is tolerated, so deleting a folder that is already gone succeeds.
            return SendAsync(SharePath(ApiUrls.ShareFolder, folderId) + Permanent(permanent), HttpMethod.Delete, notFoundOk: true);
        }

        public Task RenameFileAsync(string folderId, string fileId, string newName)
        {
            return SendAsync(SharePath(ApiUrls.ShareFile, folderId, fileId), HttpMethod.Put, "file", s => s.WriteField("name", newName));
        }

        public Task DeleteFileAsync(string folderId, string fileId, bool permanent)
        {
            return SendAsync(SharePath(ApiUrls.ShareFile, folderId, fileId) + Permanent(permanent), HttpMethod.Delete, notFoundOk: true);
        }

        public async Task<RemoteDiskLogEntry[]> GetRemoteDiskLogEntriesAsync(string lastId)
        {
            // lastId can be an entry id or a yyyyMMdd date; Format escapes it into the query.
            var log = await SendAsync(SharePath(ApiUrls.ShareLog, lastId), HttpMethod.Get);
            return log.Elements("entry").Select(e =>
            {
                // On failure TryParse leaves the enum's default value, so an unknown or missing
                // action does not throw.
                Enum.TryParse((string)e.Element("action"), out RemoteDiskLogAction action);
                Enum.TryParse((string)e.Element("type"), out RemoteDiskLogType type);
                return new RemoteDiskLogEntry
                {
                    ID = (string)e.Element("id"),
                    Action = action,
                    LogType = type,
                    FolderID = (string)e.Element("folder_id"),
                    FileID = (string)e.Element("file_id"),
                    Item = (string)e.Element("item"),
                    Item2 = (string)e.Element("item2"),
                };
            }).ToArray();
        }

        /// <summary>
        /// The new share's id; tried up to retries times while the server can't be reached or
        /// fails.
        /// </summary>
        public async Task<string> CreateShareAsync(string name, int retries)
        {
            // With retries 3, a connection or server error on attempts 1 and 2 waits 500 then 1000
            // ms, and the third attempt's error propagates. Other error codes, or retries of 1 or
            // less, propagate on the first failure.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var share = await SendAsync(ApiUrls.Shares, HttpMethod.Post, "share", s => s.WriteField("name", name));
                    // A missing id element gives null.
                    return (string)share.Element("id");
                }
                catch (UploadException ex) when (attempt < retries && (ex.ErrorCode == HttpErrorCode.ErrorConnectingToServer || ex.ErrorCode == HttpErrorCode.ServerError))
                {
                    Utils.Trace(ex);
                    await Task.Delay(500 * attempt);
                }
            }
        }

        public Task DeleteShareAsync(string shareId)
        {
            // Uses the given id rather than ShareId, and without NotFoundOrSuccess a 404 is not
            // counted as success.
            return SendAsync(Format(ApiUrls.Share, shareId), HttpMethod.Delete);
        }

        public Task PurgeSharesAsync(string shareId)
        {
            return SendAsync(Format(ApiUrls.SharePurge, shareId), HttpMethod.Post);
        }

        /// <summary>
        /// The id of a new upload into file's server file, or into a new file of its folder and
        /// name when it has none.
        /// </summary>
        internal async Task<string> StartUploadAsync(RemoteFileInfo file)
        {
            var upload = await SendAsync(SharePath(ApiUrls.ShareUploads), HttpMethod.Post, "upload", s =>
            {
                s.WriteField("folder_id", file.FolderId);
                // A deleted server file writes no file_id, so the server is asked for a new file
                // by folder_id and name.
                s.WriteField("file_id", file.IsDeleted ? null : file.Id);
                s.WriteField("name", file.Name);
            });
            return (string)upload.Element("id");
        }

        /// <summary>
        /// Sends one chunk; the server file once the upload is complete, else null.
        /// </summary>
        internal async Task<RemoteFileInfo> UploadChunkAsync(string uploadId, int chunk, int chunks, Stream content)
        {
            // Format escapes the upload id and the chunk numbers into the query.
            var uri = uploader.BuildUri(SharePath(ApiUrls.ShareUploadChunk, uploadId, chunk, chunks));
            var response = await uploader.ExecuteRequestAsync(uri, HttpMethod.Put, new StreamContent(content), false);
            var answer = uploader.Services.ContentEncoder.Parse(response.Content);
            return answer.Name.LocalName == "file" ? ParseFile(answer) : null;
        }

        internal Task ReadFileAsync(string fileId, long position, Func<Stream, Task> read)
        {
            // The position and callback pass to the Uploader unchanged.
            return uploader.ReadAsync(uploader.BuildUri(SharePath(ApiUrls.ShareFileContent, fileId)), position, read);
        }

        private async Task<XElement> SendAsync(string path, HttpMethod method, string root = null, Action<IContentSerializer> fields = null, bool notFoundOk = false)
        {
            // With no fields the request has no body, and root goes unused.
            Action<TextWriter> writeContent = null;
            if (fields != null)
            {
                writeContent = writer =>
                {
                    // Disposing the serializer closes the root element before the request is sent.
                    using (var serializer = uploader.Services.ContentEncoder.CreateContentSerializer(root, writer))
                    {
                        fields(serializer);
                    }
                };
            }
            Action<HttpReader> configure = notFoundOk ? r => r.ExpectHttpStatus = ExpectHttpStatus.NotFoundOrSuccess : null;
            var response = await uploader.ExecuteRequestWithLoginAsync(path, method, writeContent, false, configure);
            // A 404 that reached here gives null without parsing its body; callers that pass
            // notFoundOk check for it.
            return response.StatusCode == HttpStatusCode.NotFound ? null : uploader.Services.ContentEncoder.Parse(response.Content);
        }

        /// <summary>
        /// ShareId becomes {0}, so the ids fill {1}, {2} and so on: ShareFile on share "s" with
        /// folder "a" and file "b" gives /shares/s/folders/a/files/b.
        /// </summary>
        private string SharePath(string format, params object[] ids) => Format(format, new object[] { ShareId }.Concat(ids).ToArray());

        private static string Format(string format, params object[] values)
        {
            // Each value is percent-escaped, so "My Share" becomes "My%20Share" and a slash in a
            // name stays inside one segment.
            return string.Format(CultureInfo.InvariantCulture, format, values.Select(v => (object)Uri.EscapeDataString(Convert.ToString(v, CultureInfo.InvariantCulture))).ToArray());
        }

        /// <summary>
        /// Appended after Format, so its "?" and "=" are not escaped.
        /// </summary>
        private static string Permanent(bool permanent) => permanent ? "?permanent=true" : string.Empty;

        private static RemoteMoniker ParseMoniker(XElement e) => new RemoteMoniker { Id = (string)e.Element("id"), Name = (string)e.Element("name") };

        private static RemoteFolderInfo ParseFolder(XElement e)
        {
            return new RemoteFolderInfo
            {
                Moniker = ParseMoniker(e),
                ParentFolderId = (string)e.Element("parent_id"),
                IsDeleted = (bool?)e.Element("deleted") ?? false,
                UpdatedAt = (DateTime?)e.Element("updated_at"),
                Folders = e.Element("folders")?.Elements("folder").Select(ParseFolder).ToList(),
                Files = e.Element("files")?.Elements("file").Select(ParseFile).ToList(),
            };
        }

        private static RemoteFileInfo ParseFile(XElement e)
        {
            return new RemoteFileInfo
            {
                Moniker = ParseMoniker(e),
                FolderId = (string)e.Element("folder_id"),
                IsDeleted = (bool?)e.Element("deleted") ?? false,
                Size = (long?)e.Element("size") ?? 0,
                UpdatedAt = (DateTime?)e.Element("updated_at"),
                Checksum = (string)e.Element("checksum"),
            };
        }
    }
}
