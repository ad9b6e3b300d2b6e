/*
 * An exception that carries an HttpErrorCode, so callers can tell a refused logon, a missing item
 * or an unreachable server apart without reading the message.
 */
using System;

namespace SelveNor.Fta
{
    /// <summary>
    /// A failed server call.
    /// </summary>
    public class UploadException : Exception
    {
        public UploadException(string message, HttpErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public UploadException(string message, HttpErrorCode errorCode, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public HttpErrorCode ErrorCode { get; }
    }
}
