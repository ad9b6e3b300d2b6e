using System;

namespace SelveNor.Fta.LegacyXml
{
    public class XmlMessage
    {
        public string Id { get; set; }

        public XmlAttachment[] Attachments { get; set; }

        public string ResolvePath(string mask, int maxFolderLength) => throw new NotImplementedException();
    }
}
