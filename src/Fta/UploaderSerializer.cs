using System;
using System.Threading.Tasks;
using SelveNor.Fta.LegacyXml;

namespace SelveNor.Fta
{
    public class UploaderSerializer
    {
        private readonly Uploader uploader;

        public UploaderSerializer(Uploader uploader)
        {
            this.uploader = uploader;
        }

        public Task<XmlMessageInfoArray> GetMessagesAsync(MessageRequestFilter filter) => throw new NotImplementedException();

        public Task<XmlMessage> GetMessageAsync(string id) => throw new NotImplementedException();
    }
}
