/*
 * Runs the command-line client against the shared appliance fixture to cover anonymous file drops
 * and inbox download. Files dropped into a user's file drop are then fetched with that user's API
 * key into folders named from placeholders. Each test makes a unique sender or subject from a
 * GUID, so its folders and assertions only see its own messages in the shared inbox. The download
 * test is a sequence: each step depends on the files and inbox state the step before it left.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZendaRex.Tests
{
    /// <summary>
    /// Tests in the "appliance" collection share one injected Appliance fixture, and xUnit runs
    /// them one after another.
    /// </summary>
    [Collection("appliance")]
    public class FileDropAndDownloadTests
    {
        private readonly Appliance appliance;

        public FileDropAndDownloadTests(Appliance appliance)
        {
            this.appliance = appliance;
        }

        [Fact]
        public async Task FileDropReachesTheOwnersInboxAsync()
        {
            using var cli = new Cli();
            // The "N" format gives 32 hex digits with no dashes, so the subject is also usable as
            // a folder name.
            var subject = Guid.NewGuid().ToString("N");
            cli.File("one.txt", "first");
            cli.File("two.txt", "second");
            var drop = await cli.RunAsync("filedrop", "/url:" + appliance.Url + "filedrop/alice-drop", "/from:carol@drop.test", "/subject:" + subject, "/f:one.txt", "/f:two.txt");
            Assert.True(drop.ExitCode == 0, drop.ToString());

            // /downloadTo with no command word drives the download, and the path placeholders are
            // expanded for each message.
            var download = await cli.RunAsync("/url:" + appliance.Url, "/api_key:KEY-ALICE", "/downloadTo:in/%SENDER%/%SUBJECT%");
            Assert.True(download.ExitCode == 0, download.ToString());
            // %SENDER% becomes the drop's /from address and %SUBJECT% the GUID subject, so each
            // file lands under in/sender/subject by its own name.
            Assert.Equal("first", File.ReadAllText(Path.Combine(cli.WorkDir, "in", "carol@drop.test", subject, "one.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(cli.WorkDir, "in", "carol@drop.test", subject, "two.txt")));
        }

        [Fact]
        public async Task DownloadSkipsOverwritesFiltersAndDeletesAsync()
        {
            using var cli = new Cli();
            var sender = Guid.NewGuid().ToString("N") + "@dl.test";
            cli.File("a.txt", "alpha");
            cli.File("b.txt", "beta");
            await cli.RunAsync("filedrop", "/url:" + appliance.Url + "filedrop/alice-drop", "/from:" + sender, "/subject:Monthly figures", "/f:a.txt", "/f:b.txt");
            // %SUBJECT:10% keeps the first 10 characters, so "Monthly figures" becomes "Monthly
            // fi". %YYYY% is the current year.
            var folder = Path.Combine(cli.WorkDir, "out", DateTime.Now.ToString("yyyy"), sender, "Monthly fi");
            var file = Path.Combine(folder, "a.txt");
            // A date after the send, so /sent_after filters this message out.
            var tomorrow = DateTime.Today.AddDays(1).ToString("yyyyMMdd");
            Task<Cli.Result> DownloadAsync(params string[] more) =>
                cli.RunAsync(new[] { "/url:" + appliance.Url, "/api_key:KEY-ALICE", "/downloadTo:out/%YYYY%/%SENDER%/%SUBJECT:10%" }.Concat(more).ToArray());

            Assert.Equal(0, (await DownloadAsync()).ExitCode);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(folder, "b.txt")));
            File.WriteAllText(file, "local");
            // A plain download leaves an existing local file alone.
            await DownloadAsync();
            Assert.Equal("local", File.ReadAllText(file));
            // Overwrite is on, but the filter excludes the message, so the local edit survives.
            await DownloadAsync("/downloadOverwrite", "/sent_after:" + tomorrow);
            Assert.Equal("local", File.ReadAllText(file));
            // Now the message passes, so the file is overwritten, and /downloadDelete removes the
            // message from the inbox.
            await DownloadAsync("/downloadOverwrite", "/downloadDelete");
            Assert.Equal("alpha", File.ReadAllText(file));

            Directory.Delete(folder, true);
            // With the message deleted, a further download recreates nothing.
            await DownloadAsync();
            Assert.False(Directory.Exists(folder));
        }

        /// <summary>
        /// Each case gives an exit code, expected error text and arguments, where {0} is replaced
        /// by the appliance URL. The 'nourl/' text shows that /url gets a trailing slash before it
        /// is validated.
        /// </summary>
        [Theory]
        [InlineData(1, "ERROR: /from must be specified", "filedrop", "/url:{0}filedrop/alice-drop", "/f:x.txt")]
        [InlineData(3, "ERROR: 'nourl/' is not a valid url", "filedrop", "/url:nourl", "/from:c@d.test", "/f:x.txt")]
        [InlineData(5, "Unknown FileDrop", "filedrop", "/url:{0}filedrop/nodrop", "/from:c@d.test", "/f:x.txt")]
        [InlineData(5, "Authenticated filedrop is no longer supported", "filedrop_auth", "/url:{0}", "/filedrop_key:KEY-ALICE", "/f:x.txt")]
        public async Task FileDropMistakesGiveTheirErrorsAsync(int exitCode, string message, params string[] args)
        {
            using var cli = new Cli();
            // The file exists, so these failures cannot be the missing-file error, which has exit
            // code 2.
            cli.File("x.txt", "x");
            // string.Format leaves arguments without a {0} unchanged.
            var result = await cli.RunAsync(Array.ConvertAll(args, a => string.Format(a, appliance.Url)));
            Assert.Equal(exitCode, result.ExitCode);
            Assert.Contains(message, result.Error);
        }
    }
}
