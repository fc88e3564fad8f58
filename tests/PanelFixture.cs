using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    /// <summary>
    /// Restarts the panel stand-in (stubs/panel) with its devices and sign-ins cleared. Its data
    /// folder and test CA are the ones the README's test command made and trusted before the test
    /// run started, because Mono reads the trusted certificates once per process.
    /// </summary>
    public sealed class PanelFixture
    {
        public readonly string Origin = "https://localhost:" + (Environment.GetEnvironmentVariable("QUARIREL_PANEL_PORT") ?? "8443");
        static readonly string Data = Environment.GetEnvironmentVariable("QUARIREL_PANEL_DATA") ?? "/tmp/quarirel-panel";
        static readonly string Script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/panel/run.sh"));

        public PanelFixture()
        {
            File.Delete(Path.Combine(Data, "state.json"));
            Run("start");
        }

        internal static void Run(string arguments)
        {
            var start = new ProcessStartInfo("/bin/sh", "\"" + Script + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(180000) || process.ExitCode != 0) throw new InvalidOperationException("panel " + arguments + " failed: " + output.Result + error);
            }
        }

        /// <summary>
        /// A panel of its own on a free port advertising a signed release of the given version; its
        /// data folder takes the default folder's CA, the only one this process trusts.
        /// </summary>
        internal static string StartRelease(string folder, string version)
        {
            Directory.CreateDirectory(Path.Combine(folder, "package"));
            File.WriteAllText(Path.Combine(folder, "package", "Quarirel.exe"), "client " + version);
            foreach (var name in new[] { "ca.pem", "server.pfx" }) File.Copy(Path.Combine(Data, name), Path.Combine(folder, name));
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Run("start --data \"" + folder + "\" --port " + port + " --release-dir \"" + Path.Combine(folder, "package") + "\" --release-version " + version);
            return "https://localhost:" + port;
        }
    }

    /// <summary>
    /// Two release panels: one offering 99.0.0, newer than this client, one its own version.
    /// </summary>
    public sealed class ReleasePanelFixture : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "quarirel-release-" + Guid.NewGuid().ToString("N"));
        public readonly string Newer, Same, NewerPackage;

        public ReleasePanelFixture()
        {
            Newer = PanelFixture.StartRelease(Path.Combine(folder, "newer"), "99.0.0");
            Same = PanelFixture.StartRelease(Path.Combine(folder, "same"), Product.Version);
            NewerPackage = Path.Combine(folder, "newer", "release", "Quarirel-99.0.0-portable.zip");
        }

        public void Dispose()
        {
            foreach (var panel in new[] { "newer", "same" }) PanelFixture.Run("stop --data \"" + Path.Combine(folder, panel) + "\"");
            Directory.Delete(folder, true);
        }
    }

    [CollectionDefinition("Panel")]
    public sealed class PanelCollection : ICollectionFixture<PanelFixture> { }

    [CollectionDefinition("ReleasePanel")]
    public sealed class ReleasePanelCollection : ICollectionFixture<ReleasePanelFixture> { }
}
