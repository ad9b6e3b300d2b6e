using System.IO;
using System.Xml.Linq;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// The encoding of request and answer bodies.
    /// </summary>
    public interface IContentEncodingService
    {
        string ContentType { get; }

        /// <summary>
        /// Writes a body whose fields go inside the root element.
        /// </summary>
        IContentSerializer CreateContentSerializer(string root, TextWriter writer);

        XElement Parse(string content);

        /// <summary>
        /// The text of the element at path ("link/url": root, then child), or null.
        /// </summary>
        string ReadValue(string content, string path);
    }
}
