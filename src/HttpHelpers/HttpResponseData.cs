using System.Net;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// A server answer: its status and its text.
    /// </summary>
    public class HttpResponseData
    {
        public HttpStatusCode StatusCode { get; set; }

        public string Content { get; set; }
    }
}
