/*
 * Fetches the inbox list or one received message through the Uploader's GET with the API key. The
 * XML answer is deserialized into the LegacyXml types with XmlSerializer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using SelveNor.Fta.LegacyXml;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    /// <summary>
    /// Reads the account's received messages.
    /// </summary>
    public class UploaderSerializer
    {
        private readonly Uploader uploader;

        public UploaderSerializer(Uploader uploader)
        {
            this.uploader = uploader;
        }

        public Task<XmlMessageInfoArray> GetMessagesAsync(MessageRequestFilter filter)
        {
            var query = "";
            // LastHours wins when both filters are set. With neither set, the inbox is requested
            // with no query.
            if (filter.LastHours.HasValue)
            {
                query = Utils.FormatInvariant($"?hours={filter.LastHours.Value}");
            }
            else if (filter.SinceDate.HasValue)
            {
                // The date is converted to UTC and written with a Z suffix, so 14:30 local time at
                // UTC+2 is sent as 12:30Z.
                query = "?since=" + filter.SinceDate.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
            return GetAsync<XmlMessageInfoArray>(ApiUrls.Inbox + query);
        }

        public Task<XmlMessage> GetMessageAsync(string id)
        {
            // The id is escaped, so a '/' or '?' in it stays inside one path segment.
            return GetAsync<XmlMessage>(ApiUrls.Inbox + "/" + Uri.EscapeDataString(id));
        }

        private async Task<T> GetAsync<T>(string path)
        {
            var response = await uploader.ExecuteRequestWithLoginAsync(path, HttpMethod.Get, null, false);
            using (var reader = new StringReader(response.Content))
            {
                // The answer's root element must match T's XmlRoot, such as messages or message,
                // or Deserialize throws InvalidOperationException.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
