/*
 * Runs real syncs through the client against the appliance. Each test creates its own share (mode
 * sc), whose ID the client prints, then syncs folders A and B in the work directory through that
 * share. Modes u, d and b run upload, download and both ways. The tests compare the folders with
 * Tree, check renames, moves, deletes and conflicts, and cover incremental and connectivity-test
 * runs, refused folder renames, and share purge and delete.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZendaRex.Tests
{
    [Collection("appliance")]
    public class SyncTests
    {
        private readonly Appliance appliance;

        public SyncTests(Appliance appliance)
        {
            this.appliance = appliance;
        }

        private Task<Cli.Result> SyncAsync(Cli cli, params string[] args)
        {
            // Every sync run uses the appliance URL and the same user's key, followed by the
            // test's own arguments.
            return cli.RunAsync(new[] { "sync", "/url:" + appliance.Url, "/api_key:KEY-BOB" }.Concat(args).ToArray());
        }

        private async Task<string> CreateShareAsync(Cli cli)
        {
            // The share name is unique per test, and the trimmed output is the new share's numeric
            // ID.
            var created = await SyncAsync(cli, "/syncmode:sc", "/syncshare:share-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, created.ExitCode);
            return created.Out.Trim();
        }

        /// <summary>
        /// Folders and files with their content, sync state left out.
        /// </summary>
        private static string Tree(string root)
        {
            // Lists every nested entry as its relative path, with "/" for folders and "=content"
            // for files. Entries starting with ".lf" are left out, and the list is sorted
            // ordinally so it is stable. For example: "a.txt=alpha\nsub/\nsub/b.txt=beta".
            return string.Join("\n", Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Where(p => !Path.GetFileName(p).StartsWith(".lf", StringComparison.Ordinal))
                .Select(p => Path.GetRelativePath(root, p) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/"))
                .OrderBy(p => p, StringComparer.Ordinal));
        }

        [Fact]
        public async Task UploadDownloadAndBothWaysKeepTheTreesTheSameAsync()
        {
            using var cli = new Cli();
            var share = await CreateShareAsync(cli);
            cli.File("A/a.txt", "alpha");
            cli.File("A/sub/b.txt", "beta");
            cli.File("A/sub/deep/c.txt", "gamma");
            cli.File("A/other/d.txt", "delta");
            string a = Path.Combine(cli.WorkDir, "A"), b = Path.Combine(cli.WorkDir, "B");
            Assert.Equal(0, (await SyncAsync(cli, "/syncmode:u", "/synctarget:A", "/syncshare:" + share)).ExitCode);
            // Downloading into the empty B must reproduce A exactly.
            Assert.Equal(0, (await SyncAsync(cli, "/syncmode:d", "/synctarget:B", "/syncshare:" + share)).ExitCode);
            Assert.Equal(Tree(a), Tree(b));

            cli.File("B/new.txt", "new");
            cli.File("B/a.txt", "alpha changed");
            File.Move(Path.Combine(b, "sub/b.txt"), Path.Combine(b, "sub/b2.txt"));
            // d.txt leaves other before other is moved, so sub/moved ends up empty.
            File.Move(Path.Combine(b, "other/d.txt"), Path.Combine(b, "sub/d.txt"));
            Directory.Delete(Path.Combine(b, "sub/deep"), true);
            Directory.Move(Path.Combine(b, "other"), Path.Combine(b, "sub/moved"));
            await SyncAsync(cli, "/syncmode:b", "/synctarget:B", "/syncshare:" + share);
            await SyncAsync(cli, "/syncmode:d", "/synctarget:A", "/syncshare:" + share);
            // A now shows every change made in B: the edit, new file, rename, moves and deleted
            // sub/deep.
            Assert.Equal("a.txt=alpha changed\nnew.txt=new\nsub/\nsub/b2.txt=beta\nsub/d.txt=delta\nsub/moved/", Tree(a));
            Assert.Equal(Tree(b), Tree(a));

            cli.File("A/a.txt", "from A");
            cli.File("B/a.txt", "from B");
            // Both sides edited a.txt. A's run keeps its own copy and gets B's as "a (N).txt", and
            // B's last run picks that up so the trees match.
            await SyncAsync(cli, "/syncmode:b", "/synctarget:B", "/syncshare:" + share);
            await SyncAsync(cli, "/syncmode:b", "/synctarget:A", "/syncshare:" + share);
            await SyncAsync(cli, "/syncmode:b", "/synctarget:B", "/syncshare:" + share);
            Assert.Equal("from A", File.ReadAllText(Path.Combine(a, "a.txt")));
            Assert.Equal("from B", File.ReadAllText(Directory.GetFiles(a, "a (*).txt").Single()));
            Assert.Equal(Tree(a), Tree(b));
        }

        [Fact]
        public async Task IncrementalOnlyReplaysTheLogAndConnectivityTestChangesNothingAsync()
        {
            using var cli = new Cli();
            var share = await CreateShareAsync(cli);
            cli.File("A/f.txt", "f");
            cli.File("A/dir/g.txt", "g");
            await SyncAsync(cli, "/syncmode:u", "/synctarget:A", "/syncshare:" + share);
            await SyncAsync(cli, "/syncmode:d", "/synctarget:A", "/syncshare:" + share);
            await SyncAsync(cli, "/syncmode:d", "/synctarget:B", "/syncshare:" + share);
            File.Move(Path.Combine(cli.WorkDir, "B/f.txt"), Path.Combine(cli.WorkDir, "B/f2.txt"));
            Directory.Move(Path.Combine(cli.WorkDir, "B/dir"), Path.Combine(cli.WorkDir, "B/dir2"));
            cli.File("B/new.txt", "new");
            await SyncAsync(cli, "/syncmode:b", "/synctarget:B", "/syncshare:" + share);

            // "only" replays the logged renames and moves but does not fetch new.txt.
            var only = await SyncAsync(cli, "/syncmode:d", "/synctarget:A", "/syncshare:" + share, "/syncincremental:only");
            Assert.Equal(0, only.ExitCode);
            Assert.Equal("dir2/\ndir2/g.txt=g\nf2.txt=f", Tree(Path.Combine(cli.WorkDir, "A")));

            cli.File("B/f2.txt", "changed");
            // A connectivity test syncs nothing: the change to f2.txt is not uploaded, as the
            // later download still gives "f".
            var test = await SyncAsync(cli, "/syncmode:b", "/synctarget:B", "/syncshare:" + share, "/connectivitytest");
            Assert.Equal(0, test.ExitCode);
            Assert.Contains("Performing connectivity test only", test.Out);
            await SyncAsync(cli, "/syncmode:d", "/synctarget:A", "/syncshare:" + share);
            Assert.Equal("dir2/\ndir2/g.txt=g\nf2.txt=f\nnew.txt=new", Tree(Path.Combine(cli.WorkDir, "A")));
        }

        [Fact]
        public async Task FolderRenameTheServerRefusesIsLoggedAsync()
        {
            using var cli = new Cli();
            var share = await CreateShareAsync(cli);
            cli.File("A/x/g.txt", "g");
            await SyncAsync(cli, "/syncmode:u", "/synctarget:A", "/syncshare:" + share);
            await SyncAsync(cli, "/syncmode:d", "/synctarget:B", "/syncshare:" + share);
            cli.File("B/z/z.txt", "z");
            await SyncAsync(cli, "/syncmode:b", "/synctarget:B", "/syncshare:" + share);
            Directory.Move(Path.Combine(cli.WorkDir, "A/x"), Path.Combine(cli.WorkDir, "A/z"));
            // Renaming x to z clashes with the existing folder z. The run still exits 0 and the
            // refusal appears only in the log under the run's home.
            Assert.Equal(0, (await SyncAsync(cli, "/syncmode:b", "/synctarget:A", "/syncshare:" + share)).ExitCode);
            Assert.Contains("A folder named z is there already", File.ReadAllText(Path.Combine(cli.Home, ".config/ZendaRex/ZendaRex.log")));
        }

        [Fact]
        public async Task ShareIsPurgedAndDeletedAsync()
        {
            using var cli = new Cli();
            var share = await CreateShareAsync(cli);
            Assert.Matches("^[0-9]+$", share);
            Assert.Equal(0, (await SyncAsync(cli, "/syncmode:sp", "/syncshare:" + share)).ExitCode);
            Assert.Equal(0, (await SyncAsync(cli, "/syncmode:sd", "/syncshare:" + share)).ExitCode);
            // After purge and delete, the share is gone, so syncing to it exits with 5.
            var gone = await SyncAsync(cli, "/syncmode:d", "/synctarget:A", "/syncshare:" + share);
            Assert.Equal(5, gone.ExitCode);
            Assert.Contains("Share not found", gone.Error);
        }

        [Theory]
        [InlineData("ERROR: /syncTarget  must be specified", "/syncmode:d", "/syncshare:1")]
        [InlineData("ERROR: /SyncMode must be specified", "/synctarget:A", "/syncshare:1")]
        [InlineData("ERROR /syncmode:x: wrong parameter", "/syncmode:x")]
        public async Task SyncArgumentMistakesAsync(string message, params string[] args)
        {
            using var cli = new Cli();
            // SyncAsync supplies the URL and key, so only the sync-specific checks can fail.
            var result = await SyncAsync(cli, args);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains(message, result.Error);
        }
    }
}
