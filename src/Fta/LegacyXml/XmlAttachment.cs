using System;

namespace SelveNor.Fta.LegacyXml
{
    public class XmlAttachment
    {
        public string FileName { get; set; }

        public string Url { get; set; }

        public Uri ResolveUri() => throw new NotImplementedException();
    }
}
