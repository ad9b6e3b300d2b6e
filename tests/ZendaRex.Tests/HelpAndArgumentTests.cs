/*
 * Checks help output and argument validation without the appliance fixture. Each run matches
 * expected text in standard error along with the exit code. The data shows code 1 for usage and
 * argument mistakes, 2 for a missing file, 3 for a missing server URI and 5 for an unknown
 * bootstrapper.
 */
using System.Threading.Tasks;
using Xunit;

namespace ZendaRex.Tests
{
    public class HelpAndArgumentTests
    {
        [Fact]
        public async Task HelpShowsUsageAndTopicsAsync()
        {
            using var cli = new Cli();
            // With no arguments the client prints its version and command list and exits with 1.
            var none = await cli.RunAsync();
            Assert.Equal(1, none.ExitCode);
            Assert.Contains("ZendaRex version", none.Error);
            Assert.Contains("List of commands:", none.Error);

            // Topic help for sync shows the common parameters but not the send section.
            var sync = await cli.RunAsync("help", "sync");
            Assert.Equal(1, sync.ExitCode);
            Assert.Contains("-- Common parameters:", sync.Error);
            Assert.DoesNotContain("To send files", sync.Error);

            var send = await cli.RunAsync("help", "send");
            Assert.Contains("-- Send parameters:", send.Error);

            // An unknown help topic is reported by name and still exits with 1.
            var bogus = await cli.RunAsync("help", "bogus");
            Assert.Equal(1, bogus.ExitCode);
            Assert.Contains("Unknown parameter for Help command: bogus", bogus.Error);
        }

        /// <summary>
        /// /maxFolderLength accepts only 5 to 250 inclusive. The rejected 4 and 251 cases show the
        /// bounds. The 5 and 250 cases prove acceptance by getting past that check and failing on
        /// the later API key check.
        /// </summary>
        [Theory]
        [InlineData("ERROR bogus: unknown command", 1, "bogus")]
        [InlineData("ERROR: unknown parameter /zzz", 1, "/zzz")]
        [InlineData("ERROR: no files specified", 1, "send", "/to:a@b.c")]
        [InlineData("ERROR: no emails specified", 1, "/r:42")]
        [InlineData("not a date in YYMMDD format", 1, "/expires:991340")]
        [InlineData("is not a valid option for /secure switch", 1, "/secure:everyone")]
        [InlineData("file 'missing.txt' not found", 2, "/f:missing.txt")]
        [InlineData("ERROR: server uri not specified", 3, "/to:a@b.c", "/r:42")]
        [InlineData("ERROR: specify API key", 1, "/url:http://127.0.0.1:9/", "/to:a@b.c", "/r:42")]
        [InlineData("ERROR: /syncShare must be specified", 1, "sync", "/syncmode:u", "/synctarget:x")]
        [InlineData("ERROR /maxFolderLength:4: you need to specify integer value between 5 and 250 inclusive", 1, "/maxFolderLength:4")]
        [InlineData("ERROR /maxFolderLength:251: you need to specify integer value between 5 and 250 inclusive", 1, "/maxFolderLength:251")]
        [InlineData("ERROR: specify API key", 1, "/url:http://127.0.0.1:9/", "/downloadTo:in", "/maxFolderLength:5")]
        [InlineData("ERROR: specify API key", 1, "/url:http://127.0.0.1:9/", "/downloadTo:in", "/maxFolderLength:250")]
        public async Task ArgumentMistakesGiveTheirExitCodeAsync(string message, int exitCode, params string[] args)
        {
            using var cli = new Cli();
            var result = await cli.RunAsync(args);
            Assert.Equal(exitCode, result.ExitCode);
            Assert.Contains(message, result.Error);
        }

        [Fact]
        public async Task BootstrapperChoiceAsync()
        {
            using var cli = new Cli();
            // An unknown bootstrapper exits with 5 and lists the available ones, here only cli.
            var unknown = await cli.RunAsync("/bootstrapper:none");
            Assert.Equal(5, unknown.ExitCode);
            Assert.Contains("Unknown bootstrapper 'none', available cli", unknown.Error);

            // Once cli is accepted, the next argument is parsed as the command and fails as an
            // unknown command.
            var known = await cli.RunAsync("/bootstrapper:cli", "bogus");
            Assert.Equal(1, known.ExitCode);
            Assert.Contains("ERROR bogus: unknown command", known.Error);
        }
    }
}
