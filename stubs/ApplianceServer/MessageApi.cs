// Stand-in appliance: sending messages, FileLinks, file requests, recipient checks and API keys
// by e-mail. Notification e-mail is recorded in Store.Notifications, not sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class MessageApi
    {
        private static readonly string[] SecureOptions = { "SelectedOnly", "SelectedAndLocal", "SelectedAndDomain", "AnyAuthenticated", "Anyone" };

        public static void Map(WebApplication app, Store store)
        {
            var links = new Dictionary<string, StoredLink>();
            var requests = new Dictionary<string, StoredFileRequest>();

            app.MapPost("/api/message", async (HttpRequest request) =>
            {
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                var body = await Xml.ReadAsync(request);
                var message = new StoredMessage
                {
                    Id = store.NewId(),
                    Sender = (string)body.Element("from") ?? account.Email,
                    To = Values(body, "to"),
                    Cc = Values(body, "cc"),
                    Bcc = Values(body, "bcc"),
                    Subject = (string)body.Element("subject"),
                    Body = (string)body.Element("body"),
                    AttachmentIds = Values(body, "attachment"),
                    ExpiresAt = (DateTime?)body.Element("expires_at"),
                };
                var errors = Invalid(message.Recipients).Concat(ExpiryErrors(store, message.ExpiresAt)).ToList();
                if (!message.Recipients.Any())
                {
                    errors.Add("The message has no recipients");
                }
                var secure = (string)body.Element("secure");
                if (secure != null && !SecureOptions.Contains(secure))
                {
                    errors.Add("Unknown security option " + secure);
                }
                lock (store.Sync)
                {
                    errors.AddRange(message.AttachmentIds.Where(id => Attachment(store, id, account) == null).Select(id => "No uploaded attachment " + id));
                    if (errors.Count > 0)
                    {
                        return Xml.Error(422, errors.ToArray());
                    }
                    store.Messages.Add(message);
                    if ((bool?)body.Element("notify") != false)
                    {
                        store.Notifications.AddRange(message.Recipients.Select(r => new Notification
                        {
                            To = r,
                            Subject = message.Subject,
                            Text = message.Sender + " sent you " + message.AttachmentIds.Count + " file(s). " + message.Body,
                        }));
                    }
                }
                return Xml.Ok(new XElement("message", new XElement("id", message.Id)));
            });

            app.MapPost("/api/recipients/validate", async (HttpRequest request) =>
            {
                if (Xml.Authenticate(request, store) == null)
                {
                    return Xml.Unauthorized();
                }
                var body = await Xml.ReadAsync(request);
                return Xml.Ok(new XElement("recipients", Invalid(Values(body, "email")).Select(e => new XElement("invalid", e))));
            });

            app.MapPost("/api/link", async (HttpRequest request) =>
            {
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                var body = await Xml.ReadAsync(request);
                var link = new StoredLink
                {
                    AttachmentId = (string)body.Element("attachment"),
                    Owner = account.Email,
                    Password = (string)body.Element("password"),
                    RequireAuthentication = (bool?)body.Element("require_authentication") ?? false,
                    DownloadReceipt = (bool?)body.Element("download_receipt") ?? false,
                    ExpiresAt = (DateTime?)body.Element("expires_at"),
                };
                var token = Guid.NewGuid().ToString("N");
                lock (store.Sync)
                {
                    var errors = ExpiryErrors(store, link.ExpiresAt).ToList();
                    if (Attachment(store, link.AttachmentId, account) == null)
                    {
                        errors.Add("No uploaded attachment " + link.AttachmentId);
                    }
                    if (errors.Count > 0)
                    {
                        return Xml.Error(422, errors.ToArray());
                    }
                    links[token] = link;
                }
                return Xml.Ok(new XElement("link", new XElement("url", BaseUrl(request) + "link/" + token)));
            });

            app.MapGet("/link/{token}", (HttpRequest request, string token) =>
            {
                lock (store.Sync)
                {
                    if (!links.TryGetValue(token, out var link) || link.ExpiresAt < DateTime.Now || !store.Attachments.TryGetValue(link.AttachmentId, out var attachment))
                    {
                        return Results.NotFound();
                    }
                    if ((link.RequireAuthentication && Xml.Authenticate(request, store) == null) ||
                        (link.Password != null && link.Password != request.Query["password"]))
                    {
                        return Results.Text("Sign in, and give the link's password as ?password=", statusCode: 401);
                    }
                    if (link.DownloadReceipt)
                    {
                        store.Notifications.Add(new Notification { To = link.Owner, Subject = "Downloaded: " + attachment.FileName, Text = "Your FileLink was downloaded." });
                    }
                    return Results.File(attachment.Content, "application/octet-stream", attachment.FileName);
                }
            });

            app.MapPost("/api/filerequest", async (HttpRequest request) =>
            {
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                var body = await Xml.ReadAsync(request);
                var to = (string)body.Element("to");
                var fileRequest = new StoredFileRequest
                {
                    Owner = account.Email,
                    Subject = (string)body.Element("subject"),
                    Message = (string)body.Element("message"),
                    Multiuse = (bool?)body.Element("multiuse") ?? false,
                    ExpiresAt = (DateTime?)body.Element("expires_at"),
                };
                var errors = Invalid(new[] { to }).Concat(ExpiryErrors(store, fileRequest.ExpiresAt)).ToList();
                if (string.IsNullOrEmpty(fileRequest.Subject))
                {
                    errors.Add("A file request needs a subject");
                }
                if (errors.Count > 0)
                {
                    return Xml.Error(422, errors.ToArray());
                }
                var token = Guid.NewGuid().ToString("N");
                var url = BaseUrl(request) + "request/" + token;
                lock (store.Sync)
                {
                    requests[token] = fileRequest;
                    var notify = new List<string>();
                    if ((bool?)body.Element("send_email") != false)
                    {
                        notify.Add(to);
                    }
                    if ((bool?)body.Element("bcc_myself") == true)
                    {
                        notify.Add(account.Email);
                    }
                    store.Notifications.AddRange(notify.Select(r => new Notification { To = r, Subject = fileRequest.Subject, Text = account.Email + " asks you for files at " + url + ". " + fileRequest.Message }));
                }
                return Xml.Ok(new XElement("file_request", new XElement("url", url)));
            });

            app.MapGet("/request/{token}", (string token) =>
            {
                lock (store.Sync)
                {
                    if (!requests.TryGetValue(token, out var fileRequest) || fileRequest.ExpiresAt < DateTime.Now)
                    {
                        return Results.NotFound();
                    }
                    return Xml.Ok(new XElement("file_request",
                        new XElement("from", fileRequest.Owner),
                        new XElement("subject", fileRequest.Subject),
                        new XElement("message", fileRequest.Message),
                        new XElement("multiuse", fileRequest.Multiuse)));
                }
            });

            app.MapPost("/api/apikey", async (HttpRequest request) =>
            {
                var account = Xml.Authenticate(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                if (!account.Admin)
                {
                    return Xml.Error(403, "Only an administrator may read the API keys of users");
                }
                var user = store.FindByEmail((string)(await Xml.ReadAsync(request)).Element("email"));
                return user == null
                    ? Xml.Error(404, "No such user")
                    : Xml.Ok(new XElement("user", new XElement("api_key", user.ApiKey)));
            });
        }

        private static List<string> Values(XElement body, string name)
        {
            return body.Elements(name).Select(e => e.Value).ToList();
        }

        private static IEnumerable<string> Invalid(IEnumerable<string> recipients)
        {
            return recipients
                .Where(r => !MailAddress.TryCreate(r, out var address) || address.Address != r)
                .Select(r => r + " is no valid e-mail address");
        }

        private static IEnumerable<string> ExpiryErrors(Store store, DateTime? expiresAt)
        {
            var maxDays = store.Config.Settings.MaxExpirationDays;
            if (maxDays > 0 && expiresAt?.Date > DateTime.Today.AddDays(maxDays))
            {
                yield return "The expiry is past the server's maximum of " + maxDays + " days";
            }
        }

        /// <summary>
        /// The account's complete upload of this id, or null. Lock store.Sync around it.
        /// </summary>
        private static StoredAttachment Attachment(Store store, string id, Account account)
        {
            return id != null && store.Attachments.TryGetValue(id, out var a) && a.Owner == account.Email && a.Content != null ? a : null;
        }

        private static string BaseUrl(HttpRequest request)
        {
            return request.Scheme + "://" + request.Host + "/";
        }
    }
}
