using System;

namespace SelveNor
{
    /// <summary>
    /// An error whose message is shown to the user as it is.
    /// </summary>
    public class TransparentException : Exception
    {
        public TransparentException(string message) : base(message)
        {
        }

        public TransparentException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
