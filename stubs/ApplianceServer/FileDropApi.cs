// Stand-in appliance: the FileDrop pages of the config's filedrops. A page gives its drop's
// upload key and the server's settings; the key uploads attachments as the drop's owner, and a
// delivery to the page makes them a message from the sender in the owner's inbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class FileDropApi
    {
        /// <summary>
        /// The upload key of each drop, by the drop's name.
        /// </summary>
        private static readonly Dictionary<string, string> UploadKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Map(WebApplication app, Store store)
        {
            foreach (var drop in store.Config.FileDrops)
            {
                UploadKeys[drop.Name] = Guid.NewGuid().ToString("N");
            }

            app.MapGet("/filedrop/{name}", (string name) =>
                UploadKeys.TryGetValue(name, out var key)
                    ? Xml.Ok(new XElement("filedrop", new XElement("name", name), new XElement("upload_key", key), AccountApi.SettingsXml(store.Config.Settings)))
                    : Xml.Error(404, "Unknown FileDrop"));

            app.MapPost("/filedrop/{name}", async (HttpRequest request, string name) =>
            {
                var owner = FindOwner(request, store);
                if (owner == null || UploadKeys.GetValueOrDefault(name) != Xml.ReadKey(request))
                {
                    return Xml.Unauthorized();
                }
                var delivery = await Xml.ReadAsync(request);
                var from = (string)delivery.Element("from");
                var ids = delivery.Elements("attachment").Select(e => e.Value).ToList();
                if (string.IsNullOrWhiteSpace(from) || !from.Contains('@') || ids.Count == 0)
                {
                    return Xml.Error(422, "A sender's address and attachments are needed");
                }
                lock (store.Sync)
                {
                    if (!ids.All(id => store.Attachments.TryGetValue(id, out var a) && a.Owner == owner.Email && a.Content != null))
                    {
                        return Xml.Error(422, "Unknown attachment");
                    }
                    store.Messages.Add(new StoredMessage
                    {
                        Id = store.NewId(),
                        Sender = from,
                        To = { owner.Email },
                        Subject = (string)delivery.Element("subject"),
                        Body = (string)delivery.Element("message"),
                        AttachmentIds = ids,
                    });
                }
                return Results.Ok();
            });
        }

        /// <summary>
        /// The owner of the drop whose upload key the request has, or null.
        /// </summary>
        public static Account FindOwner(HttpRequest request, Store store)
        {
            var key = Xml.ReadKey(request);
            var drop = store.Config.FileDrops.FirstOrDefault(d => key != null && UploadKeys.GetValueOrDefault(d.Name) == key);
            return drop == null ? null : store.FindByEmail(drop.Owner);
        }
    }
}
