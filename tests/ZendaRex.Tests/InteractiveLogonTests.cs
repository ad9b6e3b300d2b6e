/*
 * Tests browser-based sign-in on Linux without a real browser. A shell script named xdg-open is
 * placed in a bin folder that the client run searches. When the client opens the sign-in URL, the
 * script fetches the form and posts a password taken from the SIGNIN_PASSWORD environment
 * variable. A wrong password leaves the run without a key. The right password with /save lets a
 * later run succeed without /url or a key.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ZendaRex.Tests
{
    [Collection("appliance")]
    public class InteractiveLogonTests
    {
        // Plays the default browser: fetches the sign-in form, posts it and follows to the callback.
        private const string Browser = "#!/bin/sh\n" +
            "curl -sf \"$1\" > /dev/null || exit 1\n" +
            "curl -sf -L -d \"callback=${1#*callback=}\" -d \"email=alice@x.test\" -d \"password=$SIGNIN_PASSWORD\" \"${1%%\\?*}\" > /dev/null &\n";

        private readonly Appliance appliance;

        public InteractiveLogonTests(Appliance appliance)
        {
            this.appliance = appliance;
        }

        /// <summary>
        /// Limited to Linux because the test relies on xdg-open and File.SetUnixFileMode.
        /// </summary>
        [Fact]
        [System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public async Task SignsInThroughTheBrowserAndSavesTheKeyAsync()
        {
            using var cli = new Cli();
            var bin = Path.Combine(cli.Home, "bin");
            Directory.CreateDirectory(bin);
            // In the script, ${1#*callback=} takes the query text after "callback=", and ${1%%\?*}
            // drops the query to leave the form address. The post runs in the background so the
            // script returns at once.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), Browser);
            // The execute bit lets the client start the script as a program.
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            cli.PathPrefix = bin;
            var file = cli.File("signed-in.txt", "sent after a browser sign-in");

            // Failed sign-in yields no key, so the run stops on "specify API key" with exit code
            // 1.
            cli.Environment["SIGNIN_PASSWORD"] = "wrong";
            var refused = await cli.RunAsync("/url:" + appliance.Url, "/interactive_logon", "/to:bob@x.test", "/f:" + file);
            Assert.Equal(1, refused.ExitCode);
            Assert.Contains("ERROR: specify API key", refused.Error);

            cli.Environment["SIGNIN_PASSWORD"] = "alice-pass";
            var signedIn = await cli.RunAsync("/url:" + appliance.Url, "/interactive_logon", "/save", "/to:bob@x.test", "/f:" + file);
            Assert.True(signedIn.ExitCode == 0, signedIn.ToString());

            // No /url or /api_key is given: this only succeeds if /save stored them from the run
            // before.
            var later = await cli.RunAsync("/to:bob@x.test", "/f:" + file, "/c:m");
            Assert.True(later.ExitCode == 0, later.ToString());
        }
    }
}
