using System;
using System.Diagnostics;
using System.IO;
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
            var start = new ProcessStartInfo("/bin/sh", "\"" + Script + "\" start") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(180000) || process.ExitCode != 0) throw new InvalidOperationException("panel start failed: " + output.Result + error);
            }
        }
    }

    [CollectionDefinition("Panel")]
    public sealed class PanelCollection : ICollectionFixture<PanelFixture> { }
}
