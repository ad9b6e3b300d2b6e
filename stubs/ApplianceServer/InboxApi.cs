// Stand-in appliance: the inbox of the key's account, its messages' attachments and their
// deletion.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class InboxApi
    {
        public static void Map(WebApplication app, Store store)
        {
            // Messages sent in the last hours, or after since (a time), or all.
            app.MapGet("/api/inbox", (HttpRequest request, int? hours, DateTime? since) =>
            {
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                var after = hours.HasValue ? DateTime.UtcNow.AddHours(-hours.Value) : since?.ToUniversalTime() ?? DateTime.MinValue;
                lock (store.Sync)
                {
                    return Xml.Ok(new XElement("messages", store.Messages
                        .Where(m => IsRecipient(m, account) && m.SentAt >= after)
                        .Select(m => ToXml(m, request, store))));
                }
            });

            app.MapGet("/api/inbox/{id}", (HttpRequest request, string id) =>
                WithMessage(request, store, id, m => Xml.Ok(ToXml(m, request, store))));

            app.MapGet("/api/inbox/{id}/attachment/{attachmentId}", (HttpRequest request, string id, string attachmentId) =>
                WithMessage(request, store, id, m =>
                    m.AttachmentIds.Contains(attachmentId) && store.Attachments.TryGetValue(attachmentId, out var a) && a.Content != null
                        ? Results.Bytes(a.Content, "application/octet-stream", a.FileName)
                        : Xml.Error(404, "Unknown attachment")));

            app.MapDelete("/api/inbox/{id}/attachments", (HttpRequest request, string id) =>
                WithMessage(request, store, id, m =>
                {
                    foreach (var attachmentId in m.AttachmentIds)
                    {
                        store.Attachments.Remove(attachmentId);
                    }
                    m.AttachmentIds.Clear();
                    return Xml.Ok(ToXml(m, request, store));
                }));
        }

        private static IResult WithMessage(HttpRequest request, Store store, string id, Func<StoredMessage, IResult> action)
        {
            var account = Xml.Authenticate(request, store);
            if (account == null)
            {
                return Xml.Unauthorized();
            }
            lock (store.Sync)
            {
                var message = store.Messages.FirstOrDefault(m => m.Id == id && IsRecipient(m, account));
                return message == null ? Xml.Error(404, "Unknown message") : action(message);
            }
        }

        private static bool IsRecipient(StoredMessage message, Account account)
        {
            return message.Recipients.Contains(account.Email, StringComparer.OrdinalIgnoreCase);
        }

        private static XElement ToXml(StoredMessage message, HttpRequest request, Store store)
        {
            var attachments = message.AttachmentIds
                .Select(id => store.Attachments.GetValueOrDefault(id))
                .Where(a => a?.Content != null)
                .Select(a => new XElement("attachment",
                    new XElement("file_name", a.FileName),
                    new XElement("size", a.Content.Length),
                    new XElement("checksum", a.Checksum),
                    new XElement("url", $"{request.Scheme}://{request.Host}/api/inbox/{message.Id}/attachment/{a.Id}")));
            return new XElement("message",
                new XElement("id", message.Id),
                new XElement("sender", message.Sender),
                new XElement("subject", message.Subject),
                new XElement("sent_at", message.SentAt),
                new XElement("attachments", attachments));
        }
    }
}
