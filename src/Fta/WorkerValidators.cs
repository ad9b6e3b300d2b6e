using System;
using System.Threading.Tasks;
using SelveNor.Fta.LegacyXml;

namespace SelveNor.Fta
{
    public static class WorkerValidators
    {
        public static Task ValidateLocalFileAsync(XmlAttachment attachment, string filePath) => throw new NotImplementedException();
    }
}
