namespace SelveNor.Fta.LegacyXml
{
    public class XmlMessageInfoArray
    {
        public XmlMessage[] Messages { get; set; }
    }
}
