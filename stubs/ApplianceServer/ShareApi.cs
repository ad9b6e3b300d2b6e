// Stand-in appliance: sync shares (create, delete, purge), their folder trees, files uploaded in
// chunks and downloaded, and the change log that clients replay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace ApplianceServer
{
    public static class ShareApi
    {
        public static void Map(WebApplication app, Store store)
        {
            var shares = new List<Share>();

            // Runs action on the caller's share named by id or name, under the store's lock.
            IResult WithShare(HttpRequest request, string key, Func<Share, IResult> action)
            {
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                lock (store.Sync)
                {
                    var share = shares.FirstOrDefault(s => s.Owner == account.Email && (s.Id == key || s.Name == key));
                    return share == null ? Xml.Error(404, "Share not found") : action(share);
                }
            }

            IResult WithFolder(HttpRequest request, string key, string id, Func<Share, ShareItem, IResult> action)
            {
                return WithShare(request, key, share => share.Folder(id) is ShareItem folder ? action(share, folder) : Xml.Error(404, "Folder not found"));
            }

            IResult WithFile(HttpRequest request, string key, string folderId, string id, Func<Share, ShareItem, IResult> action)
            {
                return WithShare(request, key, share => share.Files.GetValueOrDefault(id) is ShareItem file && !file.Deleted && share.Folder(folderId)?.Id == file.ParentId
                    ? action(share, file) : Xml.Error(404, "File not found"));
            }

            app.MapPost("/api/shares", async (HttpRequest request) =>
            {
                var name = ((string)(await Xml.ReadAsync(request)).Element("name"))?.Trim();
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                if (string.IsNullOrEmpty(name))
                {
                    return Xml.Error(422, "A share needs a name");
                }
                lock (store.Sync)
                {
                    if (shares.Any(s => s.Owner == account.Email && s.Name == name))
                    {
                        return Xml.Error(422, "A share named " + name + " exists");
                    }
                    var share = new Share { Id = store.NewId(), Name = name, Owner = account.Email, RootId = store.NewId() };
                    share.Folders[share.RootId] = new ShareItem { Id = share.RootId, Name = name };
                    shares.Add(share);
                    return ShareXml(share);
                }
            });

            app.MapDelete("/api/shares/{key}", (HttpRequest request, string key) => WithShare(request, key, share =>
            {
                shares.Remove(share);
                return ShareXml(share);
            }));

            app.MapPost("/api/shares/{key}/purge", (HttpRequest request, string key) => WithShare(request, key, share =>
            {
                Delete(share.Folders, share.Folders.Values.Where(f => f.Deleted).ToList(), true);
                Delete(share.Files, share.Files.Values.Where(f => f.Deleted).ToList(), true);
                return ShareXml(share);
            }));

            app.MapGet("/api/shares/{key}/folders/{id}", (HttpRequest request, string key, string id) =>
                WithFolder(request, key, id, (share, folder) => Xml.Ok(FolderXml(share, folder, true))));

            app.MapPost("/api/shares/{key}/folders/{id}", async (HttpRequest request, string key, string id) =>
            {
                var name = (string)(await Xml.ReadAsync(request)).Element("name");
                return WithFolder(request, key, id, (share, parent) =>
                {
                    if (NameError(share, parent.Id, name, null) is IResult error)
                    {
                        return error;
                    }
                    var folder = new ShareItem { Id = store.NewId(), Name = name, ParentId = parent.Id };
                    share.Folders[folder.Id] = folder;
                    share.AddLog("Create", "Folder", folder.Id);
                    return Xml.Ok(FolderXml(share, folder, true));
                });
            });

            // A rename also restores a deleted folder, which is how a client takes it back.
            app.MapPut("/api/shares/{key}/folders/{id}", async (HttpRequest request, string key, string id) =>
            {
                var body = await Xml.ReadAsync(request);
                var name = (string)body.Element("name");
                var parentId = (string)body.Element("parent_id");
                return WithFolder(request, key, id, (share, folder) =>
                {
                    var parent = parentId == null ? null : share.Folder(parentId);
                    if (folder.Id == share.RootId || (parentId != null && (parent == null || share.Subtree(folder).Contains(parent))))
                    {
                        return Xml.Error(422, "The folder can't be renamed or moved there");
                    }
                    if (NameError(share, parent?.Id ?? folder.ParentId, name ?? folder.Name, folder.Id) is IResult error)
                    {
                        return error;
                    }
                    if (name != null)
                    {
                        folder.Name = name;
                        folder.Deleted = false;
                        share.AddLog("Rename", "Folder", folder.Id, item: name);
                    }
                    if (parent != null)
                    {
                        folder.ParentId = parent.Id;
                        share.AddLog("Move", "Folder", folder.Id, item: parent.Id);
                    }
                    folder.UpdatedAt = DateTime.UtcNow;
                    return Xml.Ok(FolderXml(share, folder, false));
                });
            });

            app.MapDelete("/api/shares/{key}/folders/{id}", (HttpRequest request, string key, string id, bool? permanent) =>
                WithFolder(request, key, id, (share, folder) =>
                {
                    if (folder.Id == share.RootId)
                    {
                        return Xml.Error(422, "The top folder can't be deleted");
                    }
                    var folders = share.Subtree(folder).ToList();
                    Delete(share.Files, share.Files.Values.Where(f => folders.Any(d => d.Id == f.ParentId)).ToList(), permanent == true);
                    Delete(share.Folders, folders, permanent == true);
                    share.AddLog(permanent == true ? "PermanentDelete" : "Delete", "Folder", folder.Id);
                    return Xml.Ok(FolderXml(share, folder, false));
                }));

            app.MapPut("/api/shares/{key}/folders/{folderId}/files/{id}", async (HttpRequest request, string key, string folderId, string id) =>
            {
                var name = (string)(await Xml.ReadAsync(request)).Element("name");
                return WithFile(request, key, folderId, id, (share, file) =>
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        return Xml.Error(422, "A file needs a name");
                    }
                    share.AddLog("Rename", "File", file.ParentId, file.Id, name, file.Name);
                    file.Name = name;
                    file.UpdatedAt = DateTime.UtcNow;
                    return Xml.Ok(FileXml(file));
                });
            });

            app.MapDelete("/api/shares/{key}/folders/{folderId}/files/{id}", (HttpRequest request, string key, string folderId, string id, bool? permanent) =>
                WithFile(request, key, folderId, id, (share, file) =>
                {
                    Delete(share.Files, new[] { file }, permanent == true);
                    share.AddLog(permanent == true ? "PermanentDelete" : "Delete", "File", file.ParentId, file.Id);
                    return Xml.Ok(FileXml(file));
                }));

            app.MapGet("/api/shares/{key}/files/{id}/content", (HttpRequest request, string key, string id) =>
                WithShare(request, key, share => share.Files.GetValueOrDefault(id) is ShareItem file && !file.Deleted
                    ? Results.Bytes(file.Content, "application/octet-stream", enableRangeProcessing: true)
                    : Xml.Error(404, "File not found")));

            app.MapPost("/api/shares/{key}/uploads", async (HttpRequest request, string key) =>
            {
                var body = await Xml.ReadAsync(request);
                var upload = new ShareUpload { FolderId = (string)body.Element("folder_id"), FileId = (string)body.Element("file_id"), Name = (string)body.Element("name") };
                return WithShare(request, key, share =>
                {
                    upload.FolderId = share.Folder(upload.FolderId ?? string.Empty)?.Id;
                    if (upload.FileId != null ? share.Files.GetValueOrDefault(upload.FileId)?.Deleted != false : upload.FolderId == null)
                    {
                        return Xml.Error(404, "No such file or folder");
                    }
                    if (upload.FileId == null && string.IsNullOrWhiteSpace(upload.Name))
                    {
                        return Xml.Error(422, "A file needs a name");
                    }
                    var id = store.NewId();
                    share.Uploads[id] = upload;
                    return Xml.Ok(new XElement("upload", new XElement("id", id)));
                });
            });

            // Chunks come in any order, the last one may be empty; the last to arrive makes the file.
            app.MapPut("/api/shares/{key}/uploads/{id}", async (HttpRequest request, string key, string id, int chunk, int chunks) =>
            {
                request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>().MaxRequestBodySize = null;
                using var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                return WithShare(request, key, share =>
                {
                    if (!share.Uploads.TryGetValue(id, out var upload))
                    {
                        return Xml.Error(404, "No such upload");
                    }
                    if (chunk < 0 || chunk >= chunks)
                    {
                        return Xml.Error(422, "No such chunk");
                    }
                    upload.Chunks[chunk] = body.ToArray();
                    if (Enumerable.Range(0, chunks).Any(i => !upload.Chunks.ContainsKey(i)))
                    {
                        return Xml.Ok(new XElement("upload", new XElement("id", id), new XElement("received", upload.Chunks.Count)));
                    }
                    share.Uploads.Remove(id);
                    var file = upload.FileId == null ? new ShareItem { Id = store.NewId(), Name = upload.Name, ParentId = upload.FolderId } : share.Files.GetValueOrDefault(upload.FileId);
                    if (file == null)
                    {
                        return Xml.Error(404, "No such file");
                    }
                    if (upload.FileId == null)
                    {
                        share.Files[file.Id] = file;
                        share.AddLog("Create", "File", file.ParentId, file.Id, file.Name);
                    }
                    file.Content = Enumerable.Range(0, chunks).SelectMany(i => upload.Chunks[i]).ToArray();
                    file.Checksum = Convert.ToHexStringLower(SHA256.HashData(file.Content));
                    file.UpdatedAt = DateTime.UtcNow;
                    return Xml.Ok(FileXml(file));
                });
            });

            app.MapGet("/api/shares/{key}/log", (HttpRequest request, string key, string after) =>
                WithShare(request, key, share => Xml.Ok(new XElement("log",
                    share.Log.Where(e => string.CompareOrdinal((string)e.Element("id"), after ?? string.Empty) > 0).Take(100).Select(e => new XElement(e))))));
        }

        private static IResult NameError(Share share, string parentId, string name, string exceptId)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Xml.Error(422, "A folder needs a name");
            }
            return share.Folders.Values.Any(f => f.ParentId == parentId && !f.Deleted && f.Id != exceptId && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                ? Xml.Error(422, "A folder named " + name + " is there already")
                : null;
        }

        /// <summary>
        /// Flags the items deleted, or removes them for good.
        /// </summary>
        private static void Delete(Dictionary<string, ShareItem> items, IEnumerable<ShareItem> deleted, bool permanent)
        {
            foreach (var item in deleted)
            {
                item.Deleted = true;
                item.UpdatedAt = DateTime.UtcNow;
                if (permanent)
                {
                    items.Remove(item.Id);
                }
            }
        }

        private static IResult ShareXml(Share share)
        {
            return Xml.Ok(new XElement("share", new XElement("id", share.Id), new XElement("name", share.Name)));
        }

        private static XElement FolderXml(Share share, ShareItem folder, bool withChildren)
        {
            var element = new XElement("folder", new XElement("id", folder.Id), new XElement("name", folder.Name), Share.Optional("parent_id", folder.ParentId),
                new XElement("deleted", folder.Deleted), new XElement("updated_at", folder.UpdatedAt));
            if (withChildren)
            {
                element.Add(new XElement("folders", share.Folders.Values.Where(f => f.ParentId == folder.Id).Select(f => FolderXml(share, f, false))),
                    new XElement("files", share.Files.Values.Where(f => f.ParentId == folder.Id).Select(FileXml)));
            }
            return element;
        }

        private static XElement FileXml(ShareItem file)
        {
            return new XElement("file", new XElement("id", file.Id), new XElement("name", file.Name), new XElement("folder_id", file.ParentId),
                new XElement("deleted", file.Deleted), new XElement("updated_at", file.UpdatedAt), new XElement("size", file.Content?.LongLength ?? 0),
                new XElement("checksum", file.Checksum));
        }
    }
}
