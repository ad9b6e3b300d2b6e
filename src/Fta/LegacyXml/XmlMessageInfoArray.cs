using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    /// <summary>
    /// The server's list of received messages (&lt;messages&gt;).
    /// </summary>
    [XmlRoot("messages")]
    public class XmlMessageInfoArray
    {
        [XmlElement("message")]
        public XmlMessage[] Messages { get; set; }
    }
}
