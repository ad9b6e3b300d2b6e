using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    /// <summary>
    /// The server's files read as streams, for the sync.
    /// </summary>
    public partial class Uploader
    {
        /// <summary>
        /// GETs uri with the API key and hands the answer's body, from position on, to read.
        /// </summary>
        internal async Task ReadAsync(Uri uri, long position, Func<Stream, Task> read)
        {
            using (var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri))
            {
                AddCredentials(request);
                if (position > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(position, null);
                }
                using (var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, new HttpReader()))
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    await read(stream);
                }
            }
        }
    }
}
