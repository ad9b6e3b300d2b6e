using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZendaRex.Tests
{
    /// <summary>
    /// Runs the built ZendaRex as a user does, with HOME and XDG_CONFIG_HOME in a fresh folder.
    /// </summary>
    public sealed class Cli : IDisposable
    {
        /// <summary>
        /// Resolved once, when Cli is first used; Appliance reads it too. It throws if no ancestor
        /// of the test binaries holds a stubs folder.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();

        public Cli()
        {
            // A fresh GUID per instance keeps concurrent tests from sharing a home folder.
            Home = Path.Combine(Path.GetTempPath(), "zendarex-test-" + Guid.NewGuid().ToString("N"));
            WorkDir = Path.Combine(Home, "work");
            Directory.CreateDirectory(WorkDir);
        }

        public string Home { get; }

        public string WorkDir { get; }

        /// <summary>
        /// Extra directory put first on PATH.
        /// </summary>
        public string PathPrefix { get; set; }

        public System.Collections.Generic.Dictionary<string, string> Environment { get; } = new System.Collections.Generic.Dictionary<string, string>();

        public string File(string name, string content)
        {
            var path = Path.Combine(WorkDir, name);
            // Parent folders are created so that names such as "sub/a.txt" work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public Task<Result> RunAsync(params string[] args)
        {
            return RunDllAsync(Path.Combine(AppContext.BaseDirectory, "ZendaRex.dll"), args);
        }

        private async Task<Result> RunDllAsync(string dll, string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkDir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // HOME and XDG_CONFIG_HOME point into the temp folder so the program reads and writes
            // its user config there, not in the real user's.
            info.Environment["HOME"] = Home;
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            if (PathPrefix != null)
            {
                // Prepended with the platform's path separator so that executables in PathPrefix
                // shadow same-named ones on the inherited PATH.
                info.Environment["PATH"] = PathPrefix + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
            }
            // Applied last, so entries here override the HOME, XDG_CONFIG_HOME and PATH values set
            // above.
            foreach (var variable in Environment)
            {
                info.Environment[variable.Key] = variable.Value;
            }
            using var process = Process.Start(info);
            // Both streams are read before the wait starts. Waiting first could stall once the
            // child fills a pipe buffer.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // After two minutes WaitForExitAsync throws OperationCanceledException, so the test
            // fails instead of hanging.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await process.WaitForExitAsync(timeout.Token);
            return new Result(process.ExitCode, await stdout, await stderr);
        }

        public void Dispose()
        {
            try
            {
                // Recursive delete. An IOException, such as from a file still open, is swallowed
                // so that cleanup does not fail the test.
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it finds a directory that contains
            // "stubs".
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
        }

        public record Result(int ExitCode, string Out, string Error)
        {
            public override string ToString() => $"exit {ExitCode}\nstdout:\n{Out}\nstderr:\n{Error}";
        }
    }

    /// <summary>
    /// The stand-in appliance on a free loopback port, one for all tests.
    /// </summary>
    public sealed class Appliance : IDisposable
    {
        private readonly Process process;

        public Appliance()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";
            var folder = Path.Combine(Cli.RepoRoot, "stubs", "ApplianceServer");
            // Takes the most recently written ApplianceServer.dll found anywhere under bin,
            // whatever its configuration or framework folder. First throws if none has been built.
            var dll = Directory.GetFiles(Path.Combine(folder, "bin"), "ApplianceServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(System.IO.File.GetLastWriteTimeUtc).First();
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { dll, "--urls", Url, "--config", Path.Combine(folder, "appliance.json") })
            {
                info.ArgumentList.Add(arg);
            }
            process = Process.Start(info);
            // Empty handlers together with BeginOutputReadLine and BeginErrorReadLine keep
            // draining the redirected output, so the server never blocks on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var client = new HttpClient();
            // Up to 200 tries 100 ms apart, about 20 seconds in all. Any HTTP response, even an
            // error status, counts as started; only connection failures are retried.
            for (var i = 0; i < 200; i++)
            {
                try
                {
                    client.GetAsync(Url + "api/settings").GetAwaiter().GetResult();
                    return;
                }
                catch (HttpRequestException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The stand-in server did not start");
        }

        public string Url { get; }

        public void Dispose()
        {
            // Kill(true) also ends the child processes of the dotnet host.
            process.Kill(true);
            process.Dispose();
        }
    }

    [CollectionDefinition("appliance")]
    public class ApplianceCollection : ICollectionFixture<Appliance>
    {
    }
}
