/*
 * Checks a local file against an attachment's recorded size and SHA-256 checksum, opening the file
 * once and throwing InvalidDataException on the first mismatch.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SelveNor.Fta.LegacyXml;

namespace SelveNor.Fta
{
    public static class WorkerValidators
    {
        /// <summary>
        /// Throws InvalidDataException when the file's size or SHA-256 checksum is not the
        /// attachment's.
        /// </summary>
        public static async Task ValidateLocalFileAsync(XmlAttachment attachment, string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                // The size is compared first, so a file of the wrong length fails before any
                // hashing is done.
                if (stream.Length != attachment.Size)
                {
                    throw new InvalidDataException(Utils.FormatInvariant($"The file has {stream.Length} bytes, the server's has {attachment.Size}"));
                }
                // Reads the stream from its start to the end and renders the hash as lowercase
                // hex.
                var checksum = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
                // Ignoring case lets an uppercase hex checksum from the server still match.
                if (!string.Equals(checksum, attachment.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(Utils.FormatInvariant($"The file's checksum {checksum} is not the server's {attachment.Checksum}"));
                }
            }
        }
    }
}
