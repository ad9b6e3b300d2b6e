/*
 * Tests two worker pieces: how XmlMessage.ResolvePath turns a folder mask into a relative path,
 * and how WorkerValidators.ValidateLocalFileAsync checks a local file against an attachment's size
 * and checksum.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.Fta.LegacyXml;
using Xunit;

namespace ZendaRex.Tests
{
    public class DownloadRuleTests
    {
        [Theory]
        [InlineData("%YYYY%/%YY%/%MM%/%DD%/%M%/%D%", 200, "2024/24/03/05/3/5")]
        [InlineData("%DOMAIN%/%SENDER%/%SENDER:3%", 200, "Example.test/Bob@Example.test/Bob")]
        [InlineData("%SUBJECT%/%SUBJECT:4%/100%%", 200, "Q3_ a_b_ final/Q3_ /100%")]
        [InlineData("downloads/%SUBJECT%", 6, "downlo/Q3_ a_")]
        [InlineData("%FOO%", 200, null)]
        [InlineData("%YYYY", 200, null)]
        [InlineData("%SENDER:x%", 200, null)]
        [InlineData("%MM:2%", 200, null)]
        public void ResolvePathFillsTheMask(string mask, int maxFolderLength, string expected)
        {
            var message = new XmlMessage { Sender = "Bob@Example.test", Subject = "Q3: a/b? final", SentAt = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Local) };
            // The expected paths are written with '/' and converted to the platform's separator
            // before comparing.
            Assert.Equal(expected?.Replace('/', Path.DirectorySeparatorChar), message.ResolvePath(mask, maxFolderLength));
        }

        [Theory]
        [InlineData(5, false, true)]
        [InlineData(6, false, false)]
        [InlineData(5, true, false)]
        public async Task ValidationChecksSizeAndChecksumAsync(long size, bool otherContent, bool valid)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            // "hello" is five UTF-8 bytes, so size 5 passes and 6 fails. Convert.ToHexString gives
            // uppercase hex, and the valid case expects that to be accepted.
            var attachment = new XmlAttachment { Size = size, Checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(otherContent ? "hellO" : "hello"))) };
            var error = await Record.ExceptionAsync(() => WorkerValidators.ValidateLocalFileAsync(attachment, path));
            File.Delete(path);
            Assert.Equal(valid, error == null);
            // Every refusal must come as InvalidDataException.
            Assert.True(valid || error is InvalidDataException);
        }
    }
}
