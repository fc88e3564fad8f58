/*
 * Runs log uploads through ClientLogUpload against the panel and reads what the panel kept with
 * the panel's own tool. It also decrypts the encrypted export with the panel's private key. An
 * upload goes Capture, then Send, and one snapshot can be sent more than once. OpenLogs starts the
 * built panel with --open-logs and a report id and returns its output, in which the tests look for
 * the account, the records and the "[cannot open]" marker. The export test opens each line itself:
 * RSA unwraps the record's key, which Crypto.Gcm then uses on the data.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarirel.Tests
{
    /// <summary>
    /// Log upload as LogUploadDialog runs it (CreateLogUpload → Capture → Send) against the panel
    /// stand-in, which keeps and opens what it receives, and the encrypted export. Each upload test
    /// uses its own account or the anonymous address, because the panel allows 3 uploads per ten
    /// minutes to each.
    /// </summary>
    [Collection("Panel")]
    public sealed class LogUploadTests : IDisposable
    {
        readonly PanelFixture panel;
        readonly string root = Path.Combine(Path.GetTempPath(), "quarirel-test-" + Guid.NewGuid().ToString("N"));
        static readonly CancellationToken None = CancellationToken.None;

        public LogUploadTests(PanelFixture panel) { this.panel = panel; }

        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>
        /// A fresh Controller over the same folder, signed in against the panel.
        /// </summary>
        async Task<Controller> SignIn(string email, string password)
        {
            var store = new DataStore(root); var log = new EncryptedLog(store);
            var controller = new Controller(store, log, new HttpTransport(), new Core(store, log));
            await controller.Catalog.ChangeSource(panel.Origin + "/", None);
            await controller.Update(email, password);
            return controller;
        }

        /// <summary>The panel's own reading of a kept report, its records opened with the private key.</summary>
        static string OpenLogs(string report)
        {
            // Climbs from the test's output folder to the panel's build output.
            var dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/panel/bin/out/QuarirelPanel.dll"));
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" --open-logs " + report) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // Reads all the output before waiting for exit, so a full pipe cannot stall the
            // process.
            using (var process = Process.Start(start)) { var output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
        }

        /// <summary>
        /// Takes the first run of digits in the message as the wait in seconds; int.Parse throws if
        /// there is none.
        /// </summary>
        static int Seconds(Exception error) => int.Parse(Regex.Match(error.Message, @"\d+").Value);

        [Fact]
        public async Task SignedInUploadReturnsAReportThePanelKeptAndCanOpen()
        {
            var controller = await SignIn("staff@example.com", "Staff#2026");
            var upload = controller.CreateLogUpload();
            Assert.True(upload.Authenticated);
            // The proxy state goes into the snapshot, and the device suffix is sent along with it.
            var snapshot = await upload.Capture(await controller.DiagnosticProxyState(None), None);
            var report = await upload.Send(snapshot, false, None, await controller.ReadDeviceSuffixAsync());

            var opened = OpenLogs(report);
            Assert.Contains("== " + report + " received", opened);
            Assert.Contains("account staff@example.com", opened);
            // Not connected, as this test never connects.
            Assert.Contains("[upload-proxy-state] {\"connected\":false", opened);
            Assert.Contains("{\"device_code\":\"" + controller.DeviceSuffix + "\"}", opened);
            // Every record opened.
            Assert.DoesNotContain("[cannot open]", opened);
        }

        [Fact]
        public async Task AnInvalidTokenIsRefusedAndTheSameSnapshotGoesAnonymously()
        {
            var store = new DataStore(root);
            // One record, so the anonymous report has content to look for.
            new EncryptedLog(store).Write("connection", "sign-in expired");
            var upload = new ClientLogUpload(new HttpTransport(), store, panel.Origin, "revoked-token", new ConcurrentDictionary<string, DateTimeOffset>());
            var snapshot = await upload.Capture(null, None);

            // With false the snapshot is sent with the token, which the panel refuses; with true
            // the same snapshot goes without an account.
            await Assert.ThrowsAsync<LogUploadInvalidToken>(() => upload.Send(snapshot, false, None));
            var opened = OpenLogs(await upload.Send(snapshot, true, None));
            Assert.Contains("account (anonymous)", opened);
            Assert.Contains("[connection] sign-in expired", opened);
        }

        [Fact]
        public async Task ARateLimitIsRememberedAndTheNextAttemptSaysTheWaitWithoutSending()
        {
            var controller = await SignIn("expired@example.com", "Expired#2026");
            var snapshot = await controller.CreateLogUpload().Capture(null, None);
            // Three uploads fit the panel's limit; each returns a report id starting with QL-.
            for (var i = 0; i < 3; i++) Assert.StartsWith("QL-", await controller.CreateLogUpload().Send(snapshot, false, None));
            // The fourth is refused, with a wait of 1 to 600 seconds in its message.
            var limited = await Assert.ThrowsAsync<ClientFailure>(() => controller.CreateLogUpload().Send(snapshot, false, None));
            Assert.InRange(Seconds(limited), 1, 600);

            // A request under a cancelled token would throw OperationCanceledException; the wait
            // the Api remembered answers before any request.
            var again = await Assert.ThrowsAsync<ClientFailure>(() => controller.CreateLogUpload().Send(snapshot, false, new CancellationToken(true)));
            // Time has passed, so the second wait is no longer than the first.
            Assert.InRange(Seconds(again), 1, Seconds(limited));
        }

        [Fact]
        public void ExportWritesRecordsThePanelKeyOpensAndDropsAHalfWrittenOne()
        {
            var store = new DataStore(root);
            // Exporting with no log written yet is refused.
            Assert.Throws<ClientFailure>(() => EncryptedLogExport.Export(store, root));
            var log = new EncryptedLog(store);
            log.Write("connection", "first"); log.Write("proxy-health", "second");
            var whole = EncryptedLog.EncryptEntry("tun-lifecycle", "third");
            // One whole record and then its first 40 characters, as after an interrupted write.
            File.WriteAllText(store.PathFor("tun-diagnostics.enc"), whole + whole.Substring(0, 40));

            var path = EncryptedLogExport.Export(store, root);
            // The export file lands in the given folder.
            Assert.Equal(root, Path.GetDirectoryName(path));
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/panel/log-private-key.xml")));
            var entries = File.ReadAllLines(path).Select(line =>
            {
                var record = JObject.Parse(line);
                // true selects OAEP padding.
                var key = rsa.Decrypt(Convert.FromBase64String((string)record["key"]), true);
                return JObject.Parse(Encoding.UTF8.GetString(Crypto.Gcm(false, key, Convert.FromBase64String((string)record["nonce"]), Convert.FromBase64String((string)record["data"]))));
            }).ToList();
            // The records of the two written files and the whole one from the tun file, in that
            // order; the partial record is gone.
            Assert.Equal(new[] { "connection:first", "proxy-health:second", "tun-lifecycle:third" }, entries.Select(e => e["category"] + ":" + e["content"]));
        }
    }
}
