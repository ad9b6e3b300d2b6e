/*
 * Drives the client's send, filelink, request_file and API key commands against the appliance
 * fixture. The tests check the results directly through the appliance's REST API. GetAsync and
 * SendAsync call it through one static HttpClient with Basic authentication, and the uploaded
 * files are compared with the server's stored SHA-256 checksums. The client prints attachment IDs
 * or URLs on standard output, and the tests parse them from there. Chunk and resume tests also use
 * the client's stored upload sessions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using SelveNor.Services.XmlServices;
using Xunit;

namespace ZendaRex.Tests
{
    [Collection("appliance")]
    public class SendTests
    {
        /// <summary>
        /// One static client is reused by every request in the class.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly Appliance appliance;

        public SendTests(Appliance appliance)
        {
            this.appliance = appliance;
        }

        /// <summary>
        /// Shorthand for the /url argument that points the client at the appliance.
        /// </summary>
        private string Url => "/url:" + appliance.Url;

        [Fact]
        public async Task SendTwoFilesReachesTheRecipientAsync()
        {
            using var cli = new Cli();
            var one = cli.File("one.txt", "first file");
            var two = cli.File("two.txt", "second file");
            var result = await cli.RunAsync(Url, "/api_key:KEY-ALICE", "/to:bob@x.test", "/subject:Two files", "/f:one.txt", "/f:two.txt");
            Assert.True(result.ExitCode == 0, result.ToString());
            Assert.Matches(@"response from the server is:\s+\d+", result.Out);
            // Collects the ID from each "Attachment uploaded: #N" line.
            var ids = Regex.Matches(result.Out, @"Attachment uploaded: #(\d+)").Select(m => m.Groups[1].Value);
            // Reading with the recipient's key shows the recipient can access each attachment.
            var checksums = await Task.WhenAll(ids.Select(async id => (string)(await GetAsync("api/attachment/" + id, "KEY-BOB")).Element("checksum")));
            // Both lists are sorted, so the upload order does not matter.
            Assert.Equal(new[] { one, two }.Select(Sha256).OrderBy(c => c), checksums.OrderBy(c => c));
        }

        [Fact]
        public async Task FileLinkServesTheFileForItsPasswordAsync()
        {
            using var cli = new Cli();
            cli.File("linked.txt", "linked content");
            var result = await cli.RunAsync("filelink", Url, "/api_key:KEY-ALICE", "/download_password:pw1", "/c:m", "/f:linked.txt");
            Assert.True(result.ExitCode == 0, result.ToString());
            var link = result.Out.Trim();
            // Without a password the link answers 401, and with ?password=pw1 it serves the file
            // body.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Http.GetAsync(link)).StatusCode);
            Assert.Equal("linked content", await Http.GetStringAsync(link + "?password=pw1"));
        }

        [Fact]
        public async Task RequestFilePrintsTheRequestUrlAsync()
        {
            using var cli = new Cli();
            var result = await cli.RunAsync("request_file", Url, "/api_key:KEY-ALICE", "/to:bob@x.test", "/subject:Your report", "/n", "/multiuse");
            Assert.True(result.ExitCode == 0, result.ToString());
            // The last output line is the request URL, and fetching it returns the request as XML.
            var request = XElement.Parse(await Http.GetStringAsync(result.Out.Trim().Split('\n').Last()));
            Assert.Equal("Your report", (string)request.Element("subject"));
            Assert.True((bool)request.Element("multiuse"));
        }

        [Fact]
        public async Task AdminRetrievesAnApiKeyAsync()
        {
            using var cli = new Cli();
            // The command name is used exactly as the client spells it. The admin key is allowed
            // to fetch another user's key.
            var result = await cli.RunAsync("retreive_api_key", Url, "/api_key:KEY-ADMIN", "/getapikey:bob@x.test", "/c:s");
            Assert.Equal("KEY-BOB", result.Out.Trim());
        }

        [Fact]
        public async Task LogonIsSavedForLaterRunsAsync()
        {
            using var cli = new Cli();
            var logon = await cli.RunAsync(Url, "/api_key:KEY-BOB", "/u:admin@x.test", "/p:admin-pass", "/save", "/getapikey:alice@x.test");
            Assert.True(logon.ExitCode == 0, logon.ToString());
            // No /url or /api_key here: the run works only from settings saved by the earlier
            // /save.
            var later = await cli.RunAsync("/getapikey:bob@x.test", "/c:s");
            Assert.Equal("KEY-BOB", later.Out.Trim());
        }

        /// <summary>
        /// With /chunk:1 the chunk length is 1024 bytes, giving one chunk for empty input or at
        /// least one per started 1024 bytes. For example, 1025 bytes take 2 chunks and 3000 bytes
        /// take 3 (1024 + 1024 + 952).
        /// </summary>
        [Theory]
        [InlineData(0, "binary", 1)]
        [InlineData(1024, "multipart", 1)]
        [InlineData(1025, "binary", 2)]
        [InlineData(3000, "multipart", 3)]
        public async Task ChunksOfTheChunkLengthAsync(int size, string mode, int chunks)
        {
            // Two files upload at once, each in chunks and with its own stored session.
            using var cli = new Cli();
            // Both files are the same size but hold different bytes, except at size 0, where the
            // sorted checksum comparison still works.
            var paths = new[] { cli.File("chunked.bin", new string('c', size)), cli.File("other.bin", new string('o', size)) };
            var result = await cli.RunAsync(Url, "/api_key:KEY-ALICE", "/n", "/chunk:1", "/uploadmode:" + mode, "/c:a", "/f:chunked.bin", "/f:other.bin");
            Assert.True(result.ExitCode == 0, result.ToString());
            // The first output line is not an ID and is skipped. Each ID is trimmed so a trailing
            // carriage return is ignored.
            var attachments = await Task.WhenAll(result.Out.Trim().Split('\n').Skip(1).Select(id => GetAsync("api/attachment/" + id.Trim(), "KEY-ALICE")));
            Assert.All(attachments, attachment => Assert.Equal(chunks, (int)attachment.Element("chunks")));
            Assert.Equal(paths.Select(Sha256).OrderBy(c => c), attachments.Select(a => (string)a.Element("checksum")).OrderBy(c => c));
        }

        [Fact]
        public async Task StoredUploadResumesWithTheMissingChunksAsync()
        {
            using var cli = new Cli();
            var path = cli.File("resumed.bin", new string('r', 3000));
            // Creates the attachment directly through the API: 3000 bytes in 3 chunks.
            var id = (string)XElement.Parse(await SendAsync(HttpMethod.Post, "api/attachment",
                "<attachment><file_name>resumed.bin</file_name><size>3000</size><chunks>3</chunks></attachment>")).Element("id");
            // The server has chunk 1 already, with other bytes: a resume must not send it again.
            await SendAsync(HttpMethod.Put, "api/attachment/" + id + "/chunk/1", new string('X', 1024));
            // Points at the upload-session folder under the run's home, so the client finds the
            // session saved here.
            var storage = new UploadSessionStorageXml { Folder = Path.Combine(cli.Home, ".config", "ZendaRex", "uploads") };
            var session = storage.PickOrCreateSession(path, "resumed.bin", false);
            // Linking the session to the existing attachment and chunk length makes the client
            // resume it rather than start a new one.
            session.AttachmentId = id;
            session.StartedChunkLength = 1024;
            storage.SaveSession(session);

            var result = await cli.RunAsync(Url, "/api_key:KEY-ALICE", "/n", "/chunk:1", "/c:a", "/f:resumed.bin");
            // The same ID on output shows the upload was resumed.
            Assert.Equal(id, result.Out.Trim());
            // Chunks 0 and 2 come from the file (1024 and 952 'r' bytes), while chunk 1 keeps the
            // 'X' bytes stored earlier.
            var expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(new string('r', 1024) + new string('X', 1024) + new string('r', 952))));
            Assert.Equal(expected, (string)(await GetAsync("api/attachment/" + id, "KEY-ALICE")).Element("checksum"));
            // The session file is removed once the upload completes.
            Assert.Empty(Directory.GetFiles(storage.Folder));
        }

        /// <summary>
        /// 10485761 is one byte over 10 MiB. Every case is refused by the server with exit code 5.
        /// </summary>
        [Theory]
        [InlineData("big.bin", 10485761, "/days:1", "File is too large")]
        [InlineData("tool.exe", 3, "/days:1", "has disallowed extension")]
        [InlineData("late.txt", 3, "/days:31", "Max expiry date set at 30 days")]
        public async Task FilesAndExpiryAreCheckedAgainstTheServerLimitsAsync(string name, int size, string days, string message)
        {
            using var cli = new Cli();
            cli.File(name, new string('x', size));
            var result = await cli.RunAsync(Url, "/api_key:KEY-ALICE", "/to:bob@x.test", days, "/f:" + name);
            Assert.Equal(5, result.ExitCode);
            Assert.Contains(message, result.Error);
        }

        /// <summary>
        /// The data shows exit code 3 for a bad key, 5 for server refusals and 4 when no connection
        /// can be made.
        /// </summary>
        [Theory]
        [InlineData(3, "Invalid API key", "/api_key:WRONG", "/n")]
        [InlineData(5, "Only an administrator", "/api_key:KEY-ALICE", "/getapikey:bob@x.test")]
        [InlineData(5, "No such user", "/api_key:KEY-ADMIN", "/getapikey:nobody@x.test")]
        [InlineData(5, "bogus is no valid e-mail address", "/api_key:KEY-ALICE", "/to:bogus", "/validate_recipients:off")]
        [InlineData(4, "Unable to connect", "/api_key:KEY-ALICE", "/url:http://127.0.0.1:9/", "/n")]
        public async Task ServerErrorsGiveTheirExitCodeAsync(int exitCode, string message, params string[] args)
        {
            using var cli = new Cli();
            cli.File("e.txt", "e");
            // Adds the appliance URL only when the case does not bring its own /url. Every run
            // then gets the existing file e.txt.
            var url = args.Any(a => a.StartsWith("/url:", StringComparison.Ordinal)) ? args : args.Prepend(Url);
            var result = await cli.RunAsync(url.Append("/f:e.txt").ToArray());
            Assert.Equal(exitCode, result.ExitCode);
            Assert.Contains(message, result.Error);
        }

        private async Task<XElement> GetAsync(string path, string key)
        {
            return XElement.Parse(await SendAsync(HttpMethod.Get, path, null, key));
        }

        /// <summary>
        /// Content null sends no body. The key is the Basic user name with "x" as password.
        /// EnsureSuccessStatusCode throws on any non-2xx reply, so a failed setup call aborts the
        /// test.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string path, string content, string key = "KEY-ALICE")
        {
            using var request = new HttpRequestMessage(method, appliance.Url + path) { Content = content == null ? null : new StringContent(content) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":x")));
            using var response = await Http.SendAsync(request);
            return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Lowercase hex, the same form as the server's checksum element.
        /// </summary>
        private static string Sha256(string path)
        {
            return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        }
    }
}
