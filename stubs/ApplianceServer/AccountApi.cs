// Stand-in appliance: the account's settings and the logon.
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class AccountApi
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/settings", (HttpRequest request) =>
            {
                var account = Xml.Authenticate(request, store) ?? FileDropApi.FindOwner(request, store);
                if (account == null)
                {
                    return Xml.Unauthorized();
                }
                var body = SettingsXml(store.Config.Settings);
                body.Add(new XElement("email", account.Email));
                return Xml.Ok(body);
            });

            app.MapPost("/api/session", async (HttpRequest request) =>
            {
                var logon = await Xml.ReadAsync(request);
                var account = store.FindByEmail((string)logon.Element("email"));
                if (account == null || account.Password != (string)logon.Element("password"))
                {
                    return Xml.Error(401, "Invalid e-mail or password");
                }
                return Xml.Ok(new XElement("logon", new XElement("api_key", account.ApiKey)));
            });
        }

        /// <summary>
        /// The server's settings as &lt;settings&gt;.
        /// </summary>
        public static XElement SettingsXml(ServerSettings s)
        {
            var body = new XElement("settings",
                new XElement("version", s.Version),
                new XElement("blocked_extensions", string.Join(",", s.BlockedExtensions)));
            if (s.MaxFileSize > 0)
            {
                body.Add(new XElement("max_file_size", s.MaxFileSize.ToString(CultureInfo.InvariantCulture)));
            }
            if (s.MaxExpirationDays > 0)
            {
                body.Add(new XElement("max_expiration_days", s.MaxExpirationDays.ToString(CultureInfo.InvariantCulture)));
            }
            if (s.ChunkSize > 0)
            {
                body.Add(new XElement("chunk_size", s.ChunkSize.ToString(CultureInfo.InvariantCulture)));
            }
            return body;
        }
    }
}
