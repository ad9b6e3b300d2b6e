using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SelveNor
{
    /// <summary>
    /// Reads the e-mail addresses of the /from, /to, /cc and /bcc switches.
    /// </summary>
    public class EmailParser
    {
        private static readonly char[] Separators = { ',', ';' };

        /// <summary>
        /// The address, trimmed, or null when the value is no e-mail address.
        /// </summary>
        public Task<string> ParseEmailAsync(string value)
        {
            var text = value?.Trim();
            if (!string.IsNullOrEmpty(text) && MailAddress.TryCreate(text, out var address) && address.Address == text)
            {
                return Task.FromResult(text);
            }
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Addresses separated with commas or semicolons, or the path of a file that holds one
        /// address a line; null when there is none. The server checks each address.
        /// </summary>
        public async Task<string[]> ParseEmailsAsync(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            var entries = File.Exists(value)
                ? await File.ReadAllLinesAsync(value)
                : value.Split(Separators);
            var result = entries
                .SelectMany(e => e.Split(Separators))
                .Select(e => e.Trim())
                .Where(e => e.Length > 0)
                .ToArray();
            return result.Length > 0 ? result : null;
        }
    }
}
