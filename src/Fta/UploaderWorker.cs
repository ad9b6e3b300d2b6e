/*
 * Uploads a file as an attachment, in one piece or in chunks, and queries attachments and
 * recipients through the Uploader. For a stored attachment id, an upload first asks the server
 * which chunks it already has. When there is no attachment it creates one and, if the upload is
 * chunked, saves the session so it can be resumed. It then sends each missing chunk through the
 * IUploadInterface the factory provides and drops the stored state at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using SelveNor.HttpHelpers;
using SelveNor.Wcf;

namespace SelveNor.Fta
{
    public partial class UploaderWorker
    {
        private readonly Uploader uploader;

        public UploaderWorker(Uploader uploader)
        {
            this.uploader = uploader;
        }

        /// <summary>
        /// Uploads the session's file, in chunks of ChunkLengthInBytes when it is set, and
        /// returns the attachment id. A stored session's upload resumes: the chunks the server
        /// has are not sent again.
        /// </summary>
        public async Task<string> UploadAttachmentAsync(UploadAttachmentSession session, UploadAttachmentCallback callback)
        {
            var state = uploader.UploadStateFactory;
            // The length is read once here. It fixes the chunk count, the size sent to the server
            // and the progress figures.
            var length = new FileInfo(session.FilePath).Length;
            var received = new HashSet<int>();
            if (session.AttachmentId != null)
            {
                // A 404 is accepted here, so a stored id the server no longer knows gives null
                // instead of an exception.
                var stored = await GetAttachmentAsync(session.AttachmentId, ExpectHttpStatus.NotFoundOrSuccess);
                if (stored == null)
                {
                    // The stale state is dropped and the id cleared, so the steps below create a
                    // fresh attachment.
                    state.DropAttachment(session.AttachmentId);
                    session.AttachmentId = null;
                }
                else
                {
                    // uploaded_chunks is a comma-separated list of indexes: "0,1,3" marks chunks
                    // 0, 1 and 3 as received. A missing element gives an empty set, and a
                    // non-number throws FormatException.
                    received.UnionWith(((string)stored.Element("uploaded_chunks") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                }
            }
            var alias = session.FileAlias ?? Path.GetFileName(session.FilePath);
            if (session.AttachmentId == null)
            {
                // A new upload fixes its chunk length now. A resumed one keeps StartedChunkLength,
                // so the indexes on the server still match even if ChunkLengthInBytes has changed.
                session.StartedChunkLength = session.ChunkLengthInBytes;
            }
            // Without chunking, one chunk spans the whole file. The Max with 1 keeps an empty file
            // from giving a zero divisor.
            var chunkLength = session.StartedChunkLength > 0 ? session.StartedChunkLength : Math.Max(length, 1);
            // This is ceiling division: length 10 with chunk length 4 gives (10 + 3) / 4 = 3
            // chunks of 4, 4 and 2 bytes. An empty file still counts as 1 chunk.
            var stats = new UploadStatistics { ChunksCount = (int)Math.Max(1, (length + chunkLength - 1) / chunkLength) };
            if (session.AttachmentId == null)
            {
                session.AttachmentId = await uploader.ExecuteRequestPostAsync(ApiUrls.SessionAttachment, "attachment/id", writer =>
                {
                    using (var serializer = uploader.Services.ContentEncoder.CreateContentSerializer("attachment", writer))
                    {
                        serializer.WriteField("file_name", alias);
                        serializer.WriteField("size", length);
                        serializer.WriteField("chunks", stats.ChunksCount);
                    }
                });
                // Only chunked uploads are saved for a resume.
                if (session.StartedChunkLength > 0)
                {
                    state.SaveSession(session);
                }
            }

            // The factory decides how chunks are encoded, for example MultipartUploadInterface.
            var upload = uploader.Factory.CreatePolicy<IUploadInterface>();
            using (var file = File.OpenRead(session.FilePath))
            {
                for (var i = 0; i < stats.ChunksCount; i++)
                {
                    // Chunks the server already reported are skipped and not counted in
                    // ChunksSent.
                    if (received.Contains(i))
                    {
                        continue;
                    }
                    // A whole file goes as it is read; a chunk is read first.
                    Stream content = file;
                    if (stats.ChunksCount > 1)
                    {
                        // Seeking by index instead of reading on keeps skipped chunks from
                        // shifting the rest: chunk 2 of 4-byte chunks starts at byte 8. i is
                        // widened to long, so large offsets don't overflow.
                        file.Position = i * chunkLength;
                        // The last chunk is shorter: with length 10 and chunk length 4, chunk 2
                        // reads 10 - 8 = 2 bytes.
                        var chunk = new byte[Math.Min(chunkLength, length - file.Position)];
                        // ReadExactlyAsync throws EndOfStreamException if the file has shrunk
                        // since its length was read.
                        await file.ReadExactlyAsync(chunk);
                        content = new MemoryStream(chunk);
                    }
                    await upload.UploadChunkAsync(uploader, session.AttachmentId, i, content, alias);
                    stats.ChunksSent++;
                    // Progress reports the end of chunk i, capped at the file length: chunk 2 in
                    // the example reports min(10, 12) = 10 bytes. Skipped chunks report nothing.
                    callback?.Invoke(new FilePositionInfo { ChunkUploadedBytes = Math.Min(length, (i + 1) * chunkLength), FileLength = length }, stats);
                }
            }
            // Once every chunk is on the server, the resume state is dropped before the Uploader's
            // hook hears of the id.
            state.DropAttachment(session.AttachmentId);
            uploader.NotifyAttachmentUploaded(session.AttachmentId);
            return session.AttachmentId;
        }

        public async Task<UploadedAttachmentInfo> GetAttachmentInfoAsync(string attachmentId)
        {
            // Only success is accepted here, so an unknown id throws UploadException with
            // NotFound.
            var attachment = await GetAttachmentAsync(attachmentId, ExpectHttpStatus.Success);
            // The nullable casts give null when an element is absent.
            return new UploadedAttachmentInfo
            {
                IsProcessed = (bool?)attachment.Element("processed"),
                IsInfected = (bool?)attachment.Element("infected"),
                ScanInfoMessage = (string)attachment.Element("scan_info"),
            };
        }

        /// <summary>
        /// The recipients the server refuses, each with the reason; none when the settings turn
        /// the check off (/validate_recipients:off).
        /// </summary>
        public async Task<string[]> ValidateRecipientsAsync(string[] recipients)
        {
            // Only an explicit false skips the server; any other value leads to the check.
            if (uploader.SettingsProvider.CurrentSettings.ValidateRecipientsOverride == false)
            {
                return Array.Empty<string>();
            }
            var response = await uploader.ExecuteRequestWithLoginAsync(ApiUrls.ValidateRecipients, HttpMethod.Post, writer =>
            {
                using (var serializer = uploader.Services.ContentEncoder.CreateContentSerializer("recipients", writer))
                {
                    foreach (var recipient in recipients)
                    {
                        serializer.WriteField("email", recipient);
                    }
                }
            }, false);
            // Each invalid child of the answer's root is one refused entry. When there are none,
            // the result is an empty array.
            return uploader.Services.ContentEncoder.Parse(response.Content).Elements("invalid").Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// The server's &lt;attachment&gt; state; null for an unknown one when expect allows it.
        /// </summary>
        private async Task<XElement> GetAttachmentAsync(string attachmentId, ExpectHttpStatus expect)
        {
            // expect decides whether a 404 throws in SendAsync or comes back here as a response.
            var response = await uploader.ExecuteRequestWithLoginAsync(ApiUrls.SessionAttachment + "/" + attachmentId, HttpMethod.Get, null, false,
                reader => reader.ExpectHttpStatus = expect);
            // A 404 body is not parsed, and null marks the missing attachment for
            // UploadAttachmentAsync.
            return response.StatusCode == System.Net.HttpStatusCode.NotFound ? null : uploader.Services.ContentEncoder.Parse(response.Content);
        }
    }
}
