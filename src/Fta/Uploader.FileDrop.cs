using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SelveNor.Settings;
using HttpMethod = SelveNor.HttpHelpers.HttpMethod;

namespace SelveNor.Fta
{
    public partial class Uploader
    {
        /// <summary>
        /// Reads a FileDrop page (&lt;filedrop&gt; with its upload_key and the server's
        /// settings) into the request settings, or new ones: the page's server with the drop's
        /// key.
        /// </summary>
        public async Task<SharedSettings> GetFileDropInfoAsync(Uri fileDropUri)
        {
            var response = await ExecuteRequestAsync(fileDropUri, HttpMethod.Get, null, true);
            var drop = Services.ContentEncoder.Parse(response.Content);
            var settings = Services.RequestSettings as SharedSettings ?? Services.CreateNewSettings();
            settings.DefaultBaseUrl = new Uri(fileDropUri, "/").ToString();
            settings.OnetimeApiKey = (string)drop.Element("upload_key");
            settings.ApplyServerSettings(drop.Element("settings"));
            return settings;
        }

        /// <summary>
        /// Delivers uploaded attachments to the drop's owner as a message from the sender.
        /// </summary>
        public async Task<FileDropResult> SendToFileDropAsync(Uri fileDropUri, string from, string subject, string message, string[] attachmentIds)
        {
            var body = new StringWriter();
            using (var serializer = Services.ContentEncoder.CreateContentSerializer("filedrop", body))
            {
                serializer.WriteField("from", from);
                serializer.WriteField("subject", subject);
                serializer.WriteField("message", message);
                foreach (var id in attachmentIds)
                {
                    serializer.WriteField("attachment", id);
                }
            }
            var content = new StringContent(body.ToString(), Encoding.UTF8, Services.ContentEncoder.ContentType);
            var response = await ExecuteRequestAsync(fileDropUri, HttpMethod.Post, content, false);
            foreach (var id in attachmentIds)
            {
                ConfirmAttachmentUsage(id);
            }
            return new FileDropResult { Response = response.Content };
        }
    }
}
