using System;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// Writes one request body; a null value writes no field. Dispose ends the body.
    /// </summary>
    public interface IContentSerializer : IDisposable
    {
        void WriteField(string name, string value);

        void WriteField(string name, DateTime? value);

        void WriteField(string name, bool? value);

        void WriteField(string name, long? value);
    }
}
