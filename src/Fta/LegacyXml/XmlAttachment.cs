using System;
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    public class XmlAttachment
    {
        [XmlElement("file_name")]
        public string FileName { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }

        /// <summary>
        /// Bytes.
        /// </summary>
        [XmlElement("size")]
        public long Size { get; set; }

        /// <summary>
        /// SHA-256 of the content, hex.
        /// </summary>
        [XmlElement("checksum")]
        public string Checksum { get; set; }

        /// <summary>
        /// The download address, or null when Url is no absolute address.
        /// </summary>
        public Uri ResolveUri()
        {
            return Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri : null;
        }
    }
}
