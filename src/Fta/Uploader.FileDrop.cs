using System;
using System.Threading.Tasks;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    public partial class Uploader
    {
        public Task<SharedSettings> GetFileDropInfoAsync(Uri fileDropUri) => throw new NotImplementedException();

        public Task<FileDropResult> SendToFileDropAsync(Uri fileDropUri, string from, string subject, string message, string[] attachmentIds) => throw new NotImplementedException();
    }
}
