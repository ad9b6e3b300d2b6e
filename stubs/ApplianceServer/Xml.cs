// Stand-in appliance: XML answers, request bodies and the API key check.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class Xml
    {
        public static IResult Ok(XElement body)
        {
            return Results.Content(body.ToString(SaveOptions.DisableFormatting), "application/xml", Encoding.UTF8);
        }

        /// <summary>
        /// &lt;errors&gt;&lt;error&gt;..&lt;/error&gt;&lt;/errors&gt; with the status.
        /// </summary>
        public static IResult Error(int status, params string[] messages)
        {
            var body = new XElement("errors", messages.Select(m => new XElement("error", m)));
            return Results.Content(body.ToString(SaveOptions.DisableFormatting), "application/xml", Encoding.UTF8, status);
        }

        public static async Task<XElement> ReadAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new XElement("empty") : XElement.Parse(text);
        }

        /// <summary>
        /// The account of the request's API key, or null.
        /// </summary>
        public static Account Authenticate(HttpRequest request, Store store)
        {
            var key = ReadKey(request);
            return key == null ? null : store.FindByKey(key);
        }

        /// <summary>
        /// The request's API key (HTTP Basic, the key as user name, password "x"), or null.
        /// </summary>
        public static string ReadKey(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            var i = decoded.IndexOf(':');
            if (i < 0 || decoded.Substring(i + 1) != "x")
            {
                return null;
            }
            return decoded.Substring(0, i);
        }

        public static IResult Unauthorized()
        {
            return Error(401, "Invalid API key");
        }
    }
}
