/*
 * Encodes request bodies as flat XML and reads XML answers. CreateContentSerializer opens the root
 * element, and each WriteField adds one child element only when its value is not null. Dispose
 * closes the root, so a body is complete only after Dispose. ReadValue walks a slash-separated
 * path that starts at the root.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// XML bodies: &lt;root&gt;&lt;field&gt;value&lt;/field&gt;..&lt;/root&gt;.
    /// </summary>
    public class XmlContentEncodingService : IContentEncodingService
    {
        public string ContentType => "application/xml";

        public IContentSerializer CreateContentSerializer(string root, TextWriter writer)
        {
            return new Serializer(root, writer);
        }

        public XElement Parse(string content)
        {
            return XElement.Parse(content);
        }

        public string ReadValue(string content, string path)
        {
            var parts = path.Split('/');
            // Malformed content makes XElement.Parse throw rather than return null.
            var element = Parse(content);
            // The first path part names the root itself: "link/url" on <link><url>x</url></link>
            // gives "x", while an answer rooted at <other> gives null.
            if (element.Name.LocalName != parts[0])
            {
                return null;
            }
            foreach (var part in parts.Skip(1))
            {
                // Takes the first child of that name; a missing step anywhere gives null.
                element = element.Element(part);
                if (element == null)
                {
                    return null;
                }
            }
            return element.Value;
        }

        private sealed class Serializer : IContentSerializer
        {
            private readonly XmlWriter writer;

            public Serializer(string root, TextWriter target)
            {
                // CloseOutput false leaves the caller's writer open after Dispose. With no
                // declaration, the body is just the root element.
                writer = XmlWriter.Create(target, new XmlWriterSettings { OmitXmlDeclaration = true, CloseOutput = false });
                writer.WriteStartElement(root);
            }

            public void WriteField(string name, string value)
            {
                if (value != null)
                {
                    writer.WriteElementString(name, value);
                }
            }

            public void WriteField(string name, DateTime? value)
            {
                // Written without a time zone suffix, so the value's Kind is not carried.
                WriteField(name, value?.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            }

            public void WriteField(string name, bool? value)
            {
                // Lowercase true/false, the XML boolean form.
                WriteField(name, value.HasValue ? (value.Value ? "true" : "false") : null);
            }

            public void WriteField(string name, long? value)
            {
                WriteField(name, value?.ToString(CultureInfo.InvariantCulture));
            }

            public void Dispose()
            {
                // The end tag must be written before Flush, or the body would lack its closing
                // root.
                writer.WriteEndElement();
                writer.Flush();
                writer.Dispose();
            }
        }
    }
}
