using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelveNor.Fta
{
    public partial class Uploader
    {
        public Task<string> SendMessageAsync(SendMessageInfo message, SendMessageOptions options, IEnumerable<string> attachmentIds) => throw new NotImplementedException();

        public Task<string> CreateFileRequestAsync(FileRequestParameters request) => throw new NotImplementedException();

        public Task<string> GetApiKeyForEmailAsync(string email) => throw new NotImplementedException();
    }
}
