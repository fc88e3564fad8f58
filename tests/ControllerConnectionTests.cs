/*
 * Connects a Controller through Core to a running proxy core and checks the system proxy settings,
 * server switching, rule order and recovery after the core dies. The constructor points
 * QUARIREL_WININET_FILE at a file in the test's folder. Connect builds the store, log, Core and
 * Controller, signs in, sets any whitelist and connects in automatic mode. It then reads that
 * key=value file to confirm the system proxy names the core's port. Tests query the core's control
 * interface through Ask. Dispose shuts the Controller down before it clears the variable and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quarirel.Tests
{
    /// <summary>
    /// Connection jobs through Controller → Core → the stand-in core (core/mihomo.exe), with the
    /// system proxy kept by the wininet stand-in in this test's own file.
    /// </summary>
    [Collection("Panel")]
    public sealed class ControllerConnectionTests : IDisposable
    {
        readonly PanelFixture panel;
        readonly string root = Path.Combine(Path.GetTempPath(), "quarirel-test-" + Guid.NewGuid().ToString("N"));
        readonly string wininet;
        readonly List<string> notices = new List<string>();
        /// <summary>
        /// Set by Connect and used by the tests and Dispose; null until a test connects.
        /// </summary>
        Controller controller; Core core;

        public ControllerConnectionTests(PanelFixture panel)
        {
            this.panel = panel;
            // The folder must exist before the wininet file inside it is written.
            Directory.CreateDirectory(root);
            // The stand-in reads the variable on every call, so the user's own setting stays untouched.
            Environment.SetEnvironmentVariable("QUARIREL_WININET_FILE", wininet = Path.Combine(root, "wininet.txt"));
        }

        public void Dispose()
        {
            // Waits for shutdown; the finally block still restores the variable and removes the
            // folder if shutdown throws.
            try { controller?.Shutdown().Wait(); }
            finally
            {
                Environment.SetEnvironmentVariable("QUARIREL_WININET_FILE", null);
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        async Task Connect(params string[] custom)
        {
            var store = new DataStore(root); var log = new EncryptedLog(store);
            core = new Core(store, log);
            controller = new Controller(store, log, new HttpTransport(), core);
            controller.Notice += notices.Add;
            await controller.Catalog.ChangeSource(panel.Origin + "/", CancellationToken.None);
            await controller.Update("owner@example.com", "Owner#2026");
            // Set before connecting, so the first configuration already carries the whitelist.
            controller.Preferences.LocalDomains = custom;
            await controller.Connect(ConnectionMode.Automatic);
            // On failure the message lists the notices, showing why connecting did not succeed.
            Assert.True(controller.Connected, string.Join("; ", notices));
            Assert.Equal("已连接", controller.Status);
            Assert.Equal("127.0.0.1:" + core.Port, SystemProxy()["server"]);
        }

        Dictionary<string, string> SystemProxy()
        {
            // Splits each line at its first '=' only, so a value holding '=' stays whole; a
            // repeated key makes ToDictionary throw.
            return File.ReadAllLines(wininet).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }

        /// <summary>
        /// Like WebProxy, but without its rule (Mono's as .NET Framework's) that loopback never
        /// goes through a proxy, since the test server is on loopback.
        /// </summary>
        sealed class Proxy : IWebProxy
        {
            readonly Uri address;
            public Proxy(int port) { address = new Uri("http://127.0.0.1:" + port); }
            public ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri destination) { return address; }
            /// <summary>
            /// Nothing is bypassed, so even loopback requests reach the core.
            /// </summary>
            public bool IsBypassed(Uri host) { return false; }
        }

        /// <summary>
        /// A GET on the core's control interface, with no body.
        /// </summary>
        Task<JObject> Ask(string path) { return core.ControlRequest("GET", path, null, CancellationToken.None); }

        [Fact]
        public async Task AutomaticModeForwardsThroughTheCoreThatTheSystemProxyNames()
        {
            await Connect();
            // Automatic mode writes flags=3 to the system proxy file.
            Assert.Equal("3", SystemProxy()["flags"]);
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            using (var server = new HttpListener())
            using (var client = new HttpClient(new HttpClientHandler { Proxy = new Proxy(core.Port), UseProxy = true }))
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/"); server.Start();
                // Answers the one expected request with the body "page"; it is awaited below, so
                // the write ends before the server is disposed.
                var served = server.GetContextAsync().ContinueWith(t => { using (var w = new StreamWriter(t.Result.Response.OutputStream)) w.Write("page"); });
                Assert.Equal("page", await client.GetStringAsync("http://127.0.0.1:" + port + "/"));
                await served;
            }
            // The core counted upload traffic, so the request really passed through it.
            Assert.True((long)(await Ask("connections"))["uploadTotal"] > 0);
        }

        [Fact]
        public async Task AnotherServerIsSwitchedInPlaceAndRemembered()
        {
            await Connect();
            // The port is kept to show that the switch happens in the running core; any server
            // other than the active one is chosen.
            var port = core.Port; var other = controller.Nodes.First(n => n.Id != controller.Active.Id);
            await controller.Select(other);
            Assert.Equal(other.Id, controller.Active.Id);
            Assert.Equal("已连接", controller.Status);
            Assert.Equal(port, core.Port);
            // The core's Quarirel group now points at the chosen node, named QuarirelNode- plus
            // its id.
            Assert.Equal("QuarirelNode-" + other.Id, (string)(await Ask("proxies/Quarirel"))["now"]);
            // A new Controller over the same folder restores the choice and the requested mode
            // from what was saved.
            var store = new DataStore(root);
            var again = new Controller(store, new EncryptedLog(store), new HttpTransport(), core);
            Assert.Equal(other.Id, again.Selected.Id);
            Assert.Equal(ConnectionMode.Automatic, again.RequestedMode);
        }

        [Fact]
        public async Task DisconnectRestoresTheEarlierSystemProxy()
        {
            // Earlier proxy settings, which connecting overwrites and disconnecting must put back.
            File.WriteAllText(wininet, "flags=3\nserver=proxy.corp.example:8080\nbypass=<local>\npac=\n");
            await Connect();
            await controller.Disconnect();
            Assert.False(controller.Connected);
            // Disconnecting also clears the requested mode.
            Assert.Null(controller.RequestedMode);
            Assert.Equal("proxy.corp.example:8080", SystemProxy()["server"]);
            Assert.Equal("<local>", SystemProxy()["bypass"]);
        }

        [Fact]
        public async Task TheWhitelistIsRoutedThroughTheServerBeforeDirectRules()
        {
            await Connect();
            var port = core.Port; var rules = controller.Catalog.Rules;
            // As Settings saves the whitelist: remember it, then connect again in the same mode.
            controller.Preferences.LocalDomains = new[] { "intranet.example", "203.0.113.0/24" };
            await controller.Connect(controller.Mode);
            // The same port means reconnecting in the same mode reloaded the rules into the
            // running core.
            Assert.Equal(port, core.Port);
            // Flattens each rule to type,payload,proxy, e.g.
            // DomainSuffix,intranet.example,Quarirel.
            var loaded = ((JArray)(await Ask("rules"))["rules"]).Select(r => (string)r["type"] + "," + (string)r["payload"] + "," + (string)r["proxy"]).ToList();
            var custom = loaded.IndexOf("DomainSuffix,intranet.example,Quarirel");
            // The whitelist rule must come before the first direct domain rule; on failure the
            // message lists all rules.
            Assert.True(custom >= 0 && custom < loaded.IndexOf("DomainSuffix," + rules.DirectDomains[0] + ",DIRECT"), string.Join("\n", loaded));
            Assert.Contains("IPCIDR,203.0.113.0/24,Quarirel", loaded);
            Assert.Contains("IPCIDR," + rules.DirectCidrs[0] + ",DIRECT", loaded);
            // The last rule sends everything else direct, with an empty payload.
            Assert.Equal("Match,,DIRECT", loaded.Last());
        }

        [Fact]
        public async Task AKilledCoreIsStartedAgainByTheHealthCheck()
        {
            await Connect();
            // Kills the core by the pid in its diagnostic snapshot and waits, so the health check
            // sees it gone.
            using (var process = Process.GetProcessById((int)core.DiagnosticSnapshot()["core_pid"])) { process.Kill(); process.WaitForExit(); }
            // The failed health result is passed to the Controller, which must bring the core
            // back.
            await controller.LocalHealth(await core.Healthy());
            Assert.True(controller.Connected, string.Join("; ", notices));
            Assert.True(await core.Healthy());
            // The system proxy names the port of the core now running.
            Assert.Equal("127.0.0.1:" + core.Port, SystemProxy()["server"]);
        }
    }
}
