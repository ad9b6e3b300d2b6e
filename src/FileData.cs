using System;
using System.IO;

namespace SelveNor
{
    /// <summary>
    /// A file to upload (SourceFilePath), or an attachment already on the server (AttachmentID).
    /// </summary>
    public class FileData
    {
        public string SourceFilePath { get; set; }

        public string AttachmentID { get; set; }

        /// <summary>
        /// The name the file gets on the server (/a); its own name when not set.
        /// </summary>
        public string Alias { get; set; }

        public string ResolveAlias()
        {
            return string.IsNullOrEmpty(Alias) ? Path.GetFileName(SourceFilePath) : Alias;
        }

        /// <summary>
        /// An error about this file; an error that already is one is returned as it is.
        /// </summary>
        public TransparentException CreateException(string message)
        {
            return new TransparentException(message);
        }

        public TransparentException CreateException(Exception ex)
        {
            return ex as TransparentException ?? new TransparentException(Utils.FormatInvariant($"File '{SourceFilePath}': {ex.Message}"), ex);
        }
    }
}
