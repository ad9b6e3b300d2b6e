using System.Collections.Generic;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// How one request's answer is read.
    /// </summary>
    public class HttpReader
    {
        public ExpectHttpStatus ExpectHttpStatus { get; set; }

        /// <summary>
        /// Extra request headers.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }
}
