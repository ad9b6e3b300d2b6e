// Stand-in appliance: attachment uploads (in chunks, in any order), their status and deletion.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class AttachmentApi
    {
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/api/attachment", async (HttpRequest request) =>
            {
                var owner = Authenticate(request, store);
                if (owner == null)
                {
                    return Xml.Unauthorized();
                }
                var body = await Xml.ReadAsync(request);
                var name = (string)body.Element("file_name");
                var size = (long?)body.Element("size") ?? 0;
                var chunks = (int?)body.Element("chunks") ?? 1;
                var settings = store.Config.Settings;
                if (string.IsNullOrWhiteSpace(name) || chunks < 1)
                {
                    return Xml.Error(422, "A file name and a chunk count are required");
                }
                if (settings.MaxFileSize > 0 && size > settings.MaxFileSize)
                {
                    return Xml.Error(422, "The file is larger than the server's limit");
                }
                if (settings.BlockedExtensions.Any(e => string.Equals(Path.GetExtension(name).TrimStart('.'), e, StringComparison.OrdinalIgnoreCase)))
                {
                    return Xml.Error(422, "Files of this type are not allowed");
                }
                var attachment = new StoredAttachment { Id = store.NewId(), Owner = owner, FileName = name, ChunksCount = chunks };
                lock (store.Sync)
                {
                    store.Attachments[attachment.Id] = attachment;
                }
                return Xml.Ok(new XElement("attachment", new XElement("id", attachment.Id)));
            });

            app.MapMethods("/api/attachment/{id}/chunk/{index:int}", new[] { "PUT", "POST" }, async (HttpRequest request, string id, int index) =>
            {
                var owner = Authenticate(request, store);
                if (owner == null)
                {
                    return Xml.Unauthorized();
                }
                var data = new MemoryStream();
                if (request.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var file = (await request.ReadFormAsync()).Files["file"];
                    if (file == null)
                    {
                        return Xml.Error(422, "The form has no file part");
                    }
                    await file.CopyToAsync(data);
                }
                else
                {
                    await request.Body.CopyToAsync(data);
                }
                lock (store.Sync)
                {
                    if (!store.Attachments.TryGetValue(id, out var attachment) || attachment.Owner != owner)
                    {
                        return Xml.Error(404, "No such attachment");
                    }
                    if (index < 0 || index >= attachment.ChunksCount || attachment.Content != null)
                    {
                        return Xml.Error(422, "No such chunk to upload");
                    }
                    attachment.Chunks[index] = data.ToArray();
                    if (attachment.Chunks.Count == attachment.ChunksCount)
                    {
                        attachment.Content = Enumerable.Range(0, attachment.ChunksCount).SelectMany(i => attachment.Chunks[i]).ToArray();
                        attachment.Checksum = Convert.ToHexStringLower(SHA256.HashData(attachment.Content));
                        attachment.Chunks.Clear();
                    }
                }
                return Results.Ok();
            });

            app.MapGet("/api/attachment/{id}", (HttpRequest request, string id) =>
            {
                var account = Xml.Authenticate(request, store) ?? FileDropApi.FindOwner(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                lock (store.Sync)
                {
                    // The uploader and the recipients of a message that holds it may see it.
                    if (!store.Attachments.TryGetValue(id, out var attachment) || (attachment.Owner != account.Email &&
                        !store.Messages.Any(m => m.AttachmentIds.Contains(id) && m.Recipients.Contains(account.Email, StringComparer.OrdinalIgnoreCase))))
                    {
                        return Xml.Error(404, "No such attachment");
                    }
                    var done = attachment.Content != null;
                    var infected = done && Encoding.ASCII.GetString(attachment.Content).Contains(Eicar, StringComparison.Ordinal);
                    return Xml.Ok(new XElement("attachment",
                        new XElement("id", id),
                        new XElement("file_name", attachment.FileName),
                        new XElement("chunks", attachment.ChunksCount),
                        new XElement("uploaded_chunks", done ? string.Join(",", Enumerable.Range(0, attachment.ChunksCount)) : string.Join(",", attachment.Chunks.Keys.Order())),
                        new XElement("processed", done),
                        new XElement("infected", infected),
                        new XElement("scan_info", infected ? "Eicar-Test-Signature" : ""),
                        new XElement("size", attachment.Content?.Length),
                        new XElement("checksum", attachment.Checksum)));
                }
            });

            app.MapDelete("/api/attachment/{id}", (HttpRequest request, string id) =>
            {
                var owner = Authenticate(request, store);
                if (owner == null)
                {
                    return Xml.Unauthorized();
                }
                lock (store.Sync)
                {
                    if (!store.Attachments.TryGetValue(id, out var attachment) || attachment.Owner != owner)
                    {
                        return Xml.Error(404, "No such attachment");
                    }
                    store.Attachments.Remove(id);
                }
                return Results.Ok();
            });
        }

        /// <summary>
        /// Who may upload: the owner the attachments get (a FileDrop's upload key gives its
        /// owner), or null.
        /// </summary>
        public static string Authenticate(HttpRequest request, Store store)
        {
            return (Xml.Authenticate(request, store) ?? FileDropApi.FindOwner(request, store))?.Email;
        }
    }
}
