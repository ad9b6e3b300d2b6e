/*
 * Unit-tests sync decisions and stored folder state without a server. xUnit builds a new instance
 * for each test, so each test gets its own temporary folder, which Dispose deletes. The theory
 * builds a local file, an optional last-sync link and remote metadata, then asks UpdateFileWorker
 * which action UploadOrDownload mode chooses. The fact saves folder and file state, reloads it
 * from disk, follows a rename through the stored ID, and checks that an unreadable state file
 * yields no moniker.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SelveNor;
using SelveNor.FileSystem;
using Xunit;

namespace ZendaRex.Tests
{
    public sealed class SyncStateTests : IDisposable
    {
        /// <summary>
        /// The last-sync time: local files marked "same" get this write time so they match the
        /// link.
        /// </summary>
        private static readonly DateTime SyncedAt = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        private readonly string folder = Directory.CreateTempSubdirectory("zendarex-sync-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Checksum is the lowercase hex SHA-256 of the UTF-8 content, so Remote("v1") matches a
        /// local file containing "v1".
        /// </summary>
        private static RemoteFileInfo Remote(string content) => new RemoteFileInfo
        {
            Moniker = new RemoteMoniker { Id = "1", Name = "f.txt" },
            Size = content.Length,
            Checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content))),
        };

        /// <summary>
        /// local and remote: null (none), "same" (as at the last sync), "changed" or "new" (another content).
        /// </summary>
        [Theory]
        [InlineData(false, "new", null, SyncAction.Upload)]
        [InlineData(false, null, "same", SyncAction.Download)]
        [InlineData(false, "new", "same", SyncAction.DownloadNewName)]
        [InlineData(true, "same", "same", SyncAction.NoChange)]
        [InlineData(true, "changed", "same", SyncAction.Upload)]
        [InlineData(true, "same", "changed", SyncAction.Download)]
        [InlineData(true, "changed", "changed", SyncAction.DownloadNewName)]
        [InlineData(true, null, "same", SyncAction.DeleteRemote)]
        [InlineData(true, null, "changed", SyncAction.Download)]
        [InlineData(true, "same", null, SyncAction.DeleteLocal)]
        [InlineData(true, "changed", null, SyncAction.Upload)]
        public async Task ActionComesFromEachSideAgainstTheLastSyncAsync(bool synced, string local, string remote, SyncAction expected)
        {
            var path = Path.Combine(folder, "f.txt");
            // A null local leaves no file on disk.
            if (local != null)
            {
                // "same" writes "v1", matching the link's size of 2. Other values write "v2 new"
                // or "v2 changed".
                File.WriteAllText(path, local == "same" ? "v1" : "v2 " + local);
                File.SetLastWriteTimeUtc(path, local == "same" ? SyncedAt : DateTime.UtcNow);
            }
            var file = new SyncLocalFileInfo(new FileInfo(path));
            if (synced)
            {
                // The link holds the state at the last sync: size 2, SyncedAt and remote "v1".
                file.Link = new LocalFileInfo { FileName = "f.txt", FileSize = 2, LastWriteTimeUtc = SyncedAt, MappedInfo = Remote("v1") };
            }
            // The remote side is either missing or matches the link's "v1" checksum, or differs as
            // "v1 changed".
            file.FileInfo.MappedInfo = remote == null ? RemoteFileInfo.Missing("f.txt", "9") : Remote(remote == "same" ? "v1" : "v1 changed");
            using var worker = new UpdateFileWorker(file);
            Assert.Equal(expected, await worker.DetectSyncActionAsync(SyncMode.UploadOrDownload));
        }

        [Fact]
        public async Task FolderStateIsStoredInTheFolderAsync()
        {
            // Saving the folder state first, then the file's link to remote ID "1", writes both
            // into the folder itself.
            File.WriteAllText(Path.Combine(folder, "f.txt"), "v1");
            var local = new SyncLocalFolderInfo(folder);
            var synchronizer = new FolderSynchronizer(local, new RemoteFolderInfo { Moniker = new RemoteMoniker { Id = "7", Name = "top" } });
            synchronizer.SaveState();
            synchronizer.SaveState(new SyncLocalFileInfo(new FileInfo(Path.Combine(folder, "f.txt"))).FileInfo, Remote("v1"));

            // A fresh instance reads the state back from disk.
            var again = new SyncLocalFolderInfo(folder);
            Assert.Equal("7", again.RemoteFolder.Id);
            var linked = (await new FolderSynchronizer(again, again.RemoteFolderWithFiles()).FindMappedLocalFilesByIDAsync("1")).Single();
            Assert.False(await linked.DetectDifferentContent(linked.LastSyncFileInfo));
            // After the rename, lookup by remote ID finds g.txt, so the stored link follows the
            // file.
            Assert.True(new LocalFolderInfoProvider().Rename(linked, "g.txt"));
            Assert.Equal("g.txt", (await new FolderSynchronizer(again, again.RemoteFolderWithFiles()).FindMappedLocalFilesByIDAsync("1")).Single().FileInfo.FileName);
            // The enumeration lists only g.txt, not the stored state files.
            Assert.Equal(new[] { "g.txt" }, again.CreateFileEnumerator().EnumerateFiles().Select(f => f.FileInfo.FileName));

            // Overwriting .lffolder with text that is not state leaves the remote moniker null
            // rather than failing.
            File.WriteAllText(Path.Combine(folder, ".lffolder"), "not a state");
            Assert.Null(new SyncLocalFolderInfo(folder).RemoteFolder.Moniker);
        }
    }
}
