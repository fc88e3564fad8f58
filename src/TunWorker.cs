/*
 * Runs and supervises a local proxy core in TUN mode on behalf of a calling client process, and
 * answers that client's JSON requests to start, switch node, stop, report status or return logs.
 * TunWorker.Handle takes a single semaphore for each request, and Start writes a runtime config,
 * launches the core executable and polls until the adapter, the default route, the mixed port and
 * the controller's selected proxy are all ready. Node switches go through the core's authenticated
 * local HTTP API, with a full core restart as the fallback. A two-second timer stops the core when
 * the caller process goes away, and also when the core exits by itself. Routes reads the Windows
 * IPv4 forwarding table to tell whether the adapter owns a default route.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>
    /// Owns at most one core process at a time, together with its ports, API secret, loaded nodes
    /// and selection. Every change to that state happens while holding the serial semaphore.
    /// </summary>
    internal sealed class TunWorker : IDisposable
    {
        private readonly DataStore store;
        /// <summary>
        /// Exposed so the owner can reach the same log; the job logger and the core output handlers
        /// also write here.
        /// </summary>
        internal readonly EncryptedLog Log;
        private Process process;
        private v2rayN.Job job;
        private int port;
        private int apiPort;
        /// <summary>
        /// Bearer token for the core's controller, regenerated on each Start and cleared on stop,
        /// so an old token never works against a new core.
        /// </summary>
        private string secret;
        private Node selected;
        /// <summary>
        /// Deduplicated pool the running core was configured with; switch can only target nodes in
        /// this array.
        /// </summary>
        private Node[] nodes = new Node[0];
        private HttpClient control;
        /// <summary>
        /// Single gate for Handle, Stop and the monitor tick, so starts, switches and cleanups
        /// never interleave.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1);
        /// <summary>
        /// Correlation id stamped on lifecycle, switch and API log entries; replaced per client
        /// operation and per monitor-initiated stop.
        /// </summary>
        private string operationId;
        private readonly int helperPid;
        /// <summary>
        /// Created in the constructor and disposed first in Dispose, before the final stop.
        /// </summary>
        private readonly System.Threading.Timer monitor;
        private int parentId;
        /// <summary>
        /// Start time of the caller in UTC ticks; the monitor compares it with the live process at
        /// parentId, so a recycled PID is not mistaken for the original caller.
        /// </summary>
        private long parentStarted;
        /// <summary>
        /// Readiness probe that defaults to TunReady; it is used for status, the startup wait and
        /// the adapter-removal wait in StopInternal.
        /// </summary>
        private readonly Func<bool> adapterReady;
        /// <summary>
        /// Optional hook that may edit the generated core config after it is built and before it is
        /// written to disk.
        /// </summary>
        private readonly Action<JObject> configure;

        /// <summary>
        /// Writes one structured lifecycle record with the current process id, ports, selection and
        /// node count. Process access is wrapped in a try because the handle may already be
        /// unusable, and the record is still written without pid or exit code.
        /// </summary>
        private void Lifecycle(string stage, string reason, Node target = null, long? elapsed = null)
        {
            int? pid = null;
            int? exitCode = null;
            try
            {
                if (process != null)
                {
                    pid = process.Id;
                    if (process.HasExited) exitCode = process.ExitCode;
                }
            }
            catch { }
            Log.Write("tun-lifecycle", new JObject {
                ["id"] = operationId,
                ["stage"] = stage,
                ["reason"] = reason,
                ["helper_pid"] = helperPid,
                ["pid"] = pid,
                ["port"] = port,
                ["api_port"] = apiPort,
                ["selected"] = ProxyTrace.Node(selected),
                ["target"] = ProxyTrace.Node(target),
                ["loaded_node_count"] = nodes.Length,
                ["exit_code"] = exitCode,
                ["elapsed_ms"] = elapsed
            }.ToString());
        }

        /// <summary>
        /// The monitor timer fires first after 2000 ms and then every 2000 ms. The constructor also
        /// routes the job helper's static logger into this worker's log.
        /// </summary>
        internal TunWorker(DataStore store, Func<bool> adapterReady = null, Action<JObject> configure = null)
        {
            this.adapterReady = adapterReady ?? TunReady;
            this.configure = configure;
            using (var current = Process.GetCurrentProcess()) helperPid = current.Id;
            this.store = store;
            Log = new EncryptedLog(store);
            v2rayN.Utils.Log = text => Log.Write("tun-job", text);
            monitor = new System.Threading.Timer(async state =>
            {
                // Wait(0) skips this tick instead of queuing behind a running request; the next
                // tick checks again.
                if (!serial.Wait(0)) return;
                try
                {
                    if (process != null)
                    {
                        bool sameParent = false;
                        try
                        {
                            // Any failure here, including a caller that no longer exists, leaves
                            // sameParent false and leads to a stop.
                            using (var parent = Process.GetProcessById(parentId))
                                sameParent = !parent.HasExited && parent.StartTime.ToUniversalTime().Ticks == parentStarted;
                        }
                        catch { }
                        if (!sameParent)
                        {
                            operationId = Guid.NewGuid().ToString("N");
                            await StopInternal("parent-exited");
                        }
                        else if (process.HasExited)
                        {
                            operationId = Guid.NewGuid().ToString("N");
                            // StopInternal clears nodes and selected, so they are restored
                            // afterwards. A later switch then finds its target and takes the
                            // core-not-running path, which restarts the core instead of failing.
                            var savedNodes = nodes;
                            var priorSelected = selected;
                            await StopInternal("core-exited-monitor");
                            nodes = savedNodes;
                            selected = priorSelected;
                        }
                    }
                }
                catch (Exception ex) { Log.Write("tun-monitor", ex.ToString()); }
                finally { serial.Release(); }
            }, null, 2000, 2000);
        }

        /// <summary>
        /// Serves one client request while holding serial, so the state read in each case cannot
        /// change underneath it. Errors are reported by throwing ClientFailure or
        /// FastSwitchFailure, and the caller must turn them into replies.
        /// </summary>
        internal async Task<JObject> Handle(JObject request, int callerPid, CancellationToken token)
        {
            await serial.WaitAsync(token);
            try
            {
                string action = (string)request["action"];
                if (action == "start" || action == "switch" || action == "stop")
                {
                    // The client-supplied operation id wins, so the client's own log lines can be
                    // correlated with these records.
                    operationId = (string)request["operation"] ?? Guid.NewGuid().ToString("N");
                    Lifecycle("request", action + ((string)request["reason"] == "client-rollback" ? ":client-rollback" : ""));
                }
                switch (action)
                {
                    case "status":
                        bool coreAlive = process != null && !process.HasExited;
                        // Reported running only when the core process is alive and the adapter
                        // check also passes; otherwise diagnostics are attached.
                        bool connected = coreAlive && adapterReady.Invoke();
                        var status = new JObject
                        {
                            ["running"] = connected,
                            ["core_running"] = coreAlive,
                            ["port"] = port,
                            ["version"] = Product.Version,
                            ["node"] = selected?.Id,
                            ["pid"] = process?.Id
                        };
                        if (!connected) status["diagnostics"] = DiagnosticSnapshot();
                        return status;
                    case "stop":
                        await StopInternal("client-stop");
                        return new JObject();
                    case "logs":
                        return new JObject { ["logs"] = ReadLogs(), ["priority_logs"] = ReadPriorityLogs(), ["diagnostics"] = DiagnosticSnapshot() };
                    case "start":
                        if (!Product.SupportsTun) throw new ClientFailure("TUN 仅支持 Windows 10 和 Windows 11", false, false);
                        // Any previous core is torn down before the caller is recorded, so the
                        // monitor never compares a new caller against a stale core.
                        await StopInternal("client-start-replaces-core");
                        // Throws if callerPid no longer exists, which aborts the start after the
                        // old core has already been stopped.
                        using (var parent = Process.GetProcessById(callerPid))
                        {
                            parentId = callerPid;
                            parentStarted = parent.StartTime.ToUniversalTime().Ticks;
                        }
                        Node first = NodeParser.Parse((string)request["uri"]);
                        // When "uris" is absent, the pool holds only the first node, so a start
                        // can work from a single URI.
                        Node[] pool = (request["uris"] as JArray ?? new JArray(first.Uri)).Values<string>().Select(NodeParser.Parse).ToArray();
                        await Start(first, pool, token);
                        return new JObject { ["port"] = port };
                    case "switch":
                        // Lookup is by Id in the loaded pool only; a node the core was not
                        // configured with cannot be fast-switched.
                        Node target = nodes.FirstOrDefault(n => n.Id == (string)request["node"]);
                        if (target == null || selected == null)
                        {
                            Lifecycle("restart-required", target == null ? "target-not-loaded" : "selection-unavailable");
                            throw new FastSwitchFailure(false, new IOException("TUN node not loaded"));
                        }
                        // A core that has died, or was stopped by the monitor, is rebuilt around
                        // the target using the pool that is still loaded.
                        if (process == null || process.HasExited)
                        {
                            Lifecycle("restart-required", "core-not-running", target);
                            await Start(target, nodes.ToArray(), token);
                            return new JObject { ["port"] = port, ["node"] = selected.Id };
                        }
                        Node previous = selected;
                        var elapsed = Stopwatch.StartNew();
                        // Captured locally because operationId is a field, and a later request
                        // could overwrite it while the trace closures are still in use.
                        string id = operationId;
                        Action<string> trace = stage => Log.Write("tun-switch", new JObject
                        {
                            ["id"] = id,
                            ["stage"] = stage,
                            ["elapsed_ms"] = elapsed.ElapsedMilliseconds,
                            ["pid"] = process?.Id,
                            ["from"] = ProxyTrace.Node(previous),
                            ["to"] = ProxyTrace.Node(target)
                        }.ToString());
                        trace("begin");
                        try
                        {
                            // Asks the running core to change its selection from the previous
                            // proxy name to the target's through Api. The selected field changes
                            // only if the switch call returns normally.
                            await new TunNodeSwitcher(Api, trace, 5000, 3000, (stage, ex) => Log.Write("tun-switch-failure", new JObject
                            {
                                ["id"] = id,
                                ["stage"] = stage,
                                ["elapsed_ms"] = elapsed.ElapsedMilliseconds,
                                ["error_type"] = ex.GetType().Name,
                                ["cancelled"] = token.IsCancellationRequested
                            }.ToString()))
                                .Switch(CoreConfig.ProxyName(previous), CoreConfig.ProxyName(target), token);
                            selected = target;
                        }
                        catch (FastSwitchFailure ex) when (!ex.OriginalUsable)
                        {
                            trace("restart-core-fallback");
                            Lifecycle("restart-required", "api-unrecoverable-after-confirmation-and-rollback", target);
                            // Copied before StopInternal empties nodes, so the restarted core gets
                            // the same pool.
                            var saved = nodes.ToArray();
                            await StopInternal("api-recovery-restart");
                            // Checked between the stop and the restart, so a cancelled request
                            // leaves the core stopped rather than half-started.
                            token.ThrowIfCancellationRequested();
                            await Start(target, saved, token);
                        }
                        return new JObject { ["port"] = port, ["node"] = selected.Id };
                    default:
                        throw new ClientFailure("不支持的 TUN 操作");
                }
            }
            finally { serial.Release(); }
        }

        /// <summary>
        /// Binds loopback port 0 so the OS picks an unused port, reads the number it chose, and
        /// releases it for the core to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int result = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return result;
        }

        /// <summary>
        /// Brings up a core for node with pool as the switchable set and returns only after it is
        /// usable. On any failure it logs the stage reached in waitingFor, runs a full stop and
        /// rethrows, so no partial state remains.
        /// </summary>
        private async Task Start(Node node, Node[] pool, CancellationToken token)
        {
            Log.RegisterNodeAddresses(new[] { node }.Concat(pool));
            var elapsed = Stopwatch.StartNew();
            if (process != null) await StopInternal("replace-existing-core");
            Lifecycle("start-begin", "start-core", node);
            string waitingFor = "core-verification";
            try
            {
                string core = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "mihomo.exe");
                TunHostClient.VerifyCore(core, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "wintun.dll"));
                waitingFor = "allocate-local-ports";
                port = FreePort();
                apiPort = FreePort();
                secret = Convert.ToBase64String(Crypto.Random(32));
                waitingFor = "prepare-configuration";
                // The start node is placed first and duplicates by Id are dropped, keeping the
                // first occurrence; for ids A,B,A,C in that order the pool becomes A,B,C with A
                // selected.
                nodes = new[] { node }.Concat(pool).GroupBy(n => n.Id).Select(g => g.First()).ToArray();
                selected = node;
                JObject config = CoreConfig.BuildPool(node, ConnectionMode.Tun, RuleSet.Parse(DataStore.Resource("routing-rules.json")), new string[0], port, nodes, apiPort, secret);
                configure?.Invoke(config);
                // Timeout is infinite here because Api applies its own three-second limit to each
                // call; proxy use and redirects are turned off so requests go straight to the
                // loopback controller.
                control = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
                {
                    BaseAddress = new Uri("http://127.0.0.1:" + apiPort + "/"),
                    Timeout = Timeout.InfiniteTimeSpan
                };
                control.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                // The core reads its configuration from this file, and StopInternal deletes it.
                store.Write("tun-runtime.json", Validation.Utf8.GetBytes(config.ToString()));
                waitingFor = "process-start";
                Process child = new Process
                {
                    StartInfo = new ProcessStartInfo(core, "-d " + TunHostClient.Quote(store.Root) + " -f " + TunHostClient.Quote(store.PathFor("tun-runtime.json")))
                    {
                        WorkingDirectory = Path.GetDirectoryName(core),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                child.OutputDataReceived += (s, e) => { if (e.Data != null) Log.ObserveCoreOutput("tun-core", e.Data); };
                child.ErrorDataReceived += (s, e) => { if (e.Data != null) Log.ObserveCoreOutput("tun-core", e.Data); };
                // If Start throws or returns false, the unstarted Process is disposed here,
                // because process has not been assigned yet and StopInternal would not see it.
                try
                {
                    if (!child.Start()) throw new IOException("TUN core did not start");
                }
                catch
                {
                    child.Dispose();
                    throw;
                }
                process = child;
                // Assigned before anything else can fail, so the catch below stops and kills this
                // child during cleanup.
                job = ProcessJob.Attach(process, Log);
                Lifecycle("process-started", "start-core", node, elapsed.ElapsedMilliseconds);
                // Asynchronous reads are started only after the handlers are attached, so no early
                // output lines are lost.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                using (var readiness = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked source gives up after 25 seconds overall, while still honouring
                    // the caller's own cancellation.
                    readiness.CancelAfter(TimeSpan.FromSeconds(25));
                    try
                    {
                        while (true)
                        {
                            readiness.Token.ThrowIfCancellationRequested();
                            if (process.HasExited)
                            {
                                waitingFor = "core-exited";
                                throw new ClientFailure("TUN 核心启动失败，请检查 Wintun 驱动");
                            }
                            waitingFor = "adapter-or-route";
                            if (adapterReady.Invoke())
                            {
                                waitingFor = "mixed-port";
                                if (await Core.ProbeLocalPort(port, readiness.Token))
                                {
                                    waitingFor = "controller-or-selection";
                                    string proxyName = CoreConfig.ProxyName(node);
                                    // Ready means the controller answers and reports the start
                                    // node's proxy name as "now". A mismatch just keeps polling
                                    // every 100 ms.
                                    JObject proxies = await Api("GET", "proxies/Quarirel", null, readiness.Token);
                                    if ((string)proxies["now"] == proxyName)
                                    {
                                        readiness.Token.ThrowIfCancellationRequested();
                                        Lifecycle("ready", "start-core", node, elapsed.ElapsedMilliseconds);
                                        return;
                                    }
                                }
                            }
                            await Task.Delay(100, readiness.Token);
                        }
                    }
                    catch (OperationCanceledException) when (readiness.IsCancellationRequested && !token.IsCancellationRequested)
                    {
                        // The filter turns only the 25-second readiness timeout into this client
                        // message; a caller cancellation still propagates as
                        // OperationCanceledException.
                        throw new ClientFailure("TUN 网卡或路由未就绪，请重试或查看加密日志");
                    }
                }
            }
            catch (Exception ex)
            {
                Lifecycle("start-failed", token.IsCancellationRequested ? "cancelled" : "startup-error", node, elapsed.ElapsedMilliseconds);
                Log.Write("tun-start-diagnostics", new JObject {
                    ["id"] = operationId,
                    ["waiting_for"] = waitingFor,
                    ["elapsed_ms"] = elapsed.ElapsedMilliseconds,
                    ["error"] = NetworkDiagnostics.Failure(ex),
                    ["state"] = DiagnosticSnapshot()
                }.ToString());
                // Clears the half-initialised state, including nodes and selected, before the
                // original exception is rethrown.
                await StopInternal("failed-start-cleanup");
                throw;
            }
        }

        /// <summary>
        /// Sends one authenticated request to the core's controller through control, which exists
        /// only after Start has run. A non-2xx status throws IOException, 204 yields an empty
        /// object, and any other body is parsed as a JSON object.
        /// </summary>
        private async Task<JObject> Api(string method, string path, JObject body, CancellationToken token)
        {
            var elapsed = Stopwatch.StartNew();
            int? status = null;
            string error = null;
            try
            {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var request = new HttpRequestMessage(new HttpMethod(method), path))
            {
                // Per-call limit of 3000 ms, linked so the caller's token can still cancel sooner.
                timeout.CancelAfter(3000);
                if (body != null) request.Content = new StringContent(body.ToString(), Validation.Utf8, "application/json");
                using (var response = await control.SendAsync(request, timeout.Token))
                {
                    status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode) throw new IOException("TUN API HTTP " + (int)response.StatusCode);
                    if (response.StatusCode == HttpStatusCode.NoContent) return new JObject();
                    return JObject.Parse(await response.Content.ReadAsStringAsync());
                }
            }
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name;
                throw;
            }
            finally
            {
                // Logged in finally so that successes, HTTP errors and timeouts all leave a record
                // with the status and exception type.
                Log.Write("tun-api", new JObject
                {
                    ["id"] = operationId,
                    ["method"] = method,
                    ["path"] = path,
                    ["http_status"] = status,
                    ["elapsed_ms"] = elapsed.ElapsedMilliseconds,
                    ["error_type"] = error,
                    ["caller_cancelled"] = token.IsCancellationRequested
                }.ToString());
            }
        }

        /// <summary>
        /// True when an interface with the fixed adapter name is Up and Routes finds a default
        /// route on its IPv4 interface index.
        /// </summary>
        internal static bool TunReady()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(item =>
                item.Name == "QuarirelTun"
                && item.OperationalStatus == OperationalStatus.Up
                && Routes.HasDefault(item.GetIPProperties().GetIPv4Properties().Index));
        }

        /// <summary>
        /// Ports and the recent traffic snapshot are filled in before the try, so they still appear
        /// when interface inspection throws and only inspection_error is added.
        /// </summary>
        private JObject DiagnosticSnapshot()
        {
            var snapshot = new JObject
            {
                ["helper_pid"] = helperPid,
                ["mixed_port"] = port,
                ["api_port"] = apiPort,
                ["traffic_recent"] = Log.TrafficSnapshot()
            };
            try
            {
                snapshot["core_running"] = process != null && !process.HasExited;
                snapshot["core_exit_code"] = process != null && process.HasExited ? (int?)process.ExitCode : null;
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(item => item.Name == "QuarirelTun");
                snapshot["adapter_present"] = adapter != null;
                snapshot["adapter_up"] = adapter != null && adapter.OperationalStatus == OperationalStatus.Up;
                var ipv4 = adapter == null ? null : adapter.GetIPProperties().GetIPv4Properties();
                snapshot["adapter_route_present"] = ipv4 != null && Routes.HasDefault(ipv4.Index);
            }
            catch (Exception ex) { snapshot["inspection_error"] = ex.GetType().Name; }
            return snapshot;
        }

        /// <summary>
        /// Public teardown that takes the same semaphore as requests, so it waits for any request
        /// in progress to finish.
        /// </summary>
        internal async Task Stop()
        {
            await serial.WaitAsync();
            try { await StopInternal("worker-cleanup"); }
            finally { serial.Release(); }
        }

        /// <summary>
        /// Joins the previous file and then the current one with newlines, skipping any that do not
        /// exist, and returns their stored text unchanged.
        /// </summary>
        internal string ReadLogs()
        {
            return string.Join("\n", new[] { "diagnostics.previous.enc", "diagnostics.enc" }
                .Where(name => File.Exists(store.PathFor(name))).Select(name => File.ReadAllText(store.PathFor(name))));
        }

        internal string ReadPriorityLogs()
        {
            return EncryptedLogExport.ReadSnapshots(store, new[] { "diagnostics-priority.previous.enc", "diagnostics-priority.enc" }).ToString();
        }

        /// <summary>
        /// Tears down in order: it asks the core to disable TUN through its API, waits briefly for
        /// the adapter to go away, kills the process if it is still alive, then releases every
        /// handle and resets all runtime fields. It is safe to call when no core is running, and it
        /// always clears nodes and selected, so callers that need them copy them first.
        /// </summary>
        private async Task StopInternal(string reason = "worker-cleanup")
        {
            Lifecycle("stop-begin", reason);
            var elapsed = Stopwatch.StartNew();
            if (process != null)
            {
                if (!process.HasExited)
                {
                    try
                    {
                        using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(4) })
                        {
                            // The secret is still set at this point; it is cleared only near the
                            // end of this method.
                            var request = new HttpRequestMessage(new HttpMethod("PATCH"), "http://127.0.0.1:" + apiPort + "/configs");
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                            request.Content = new StringContent("{\"tun\":{\"enable\":false}}", Validation.Utf8, "application/json");
                            using (var response = await client.SendAsync(request))
                                Log.Write("tun-disable", "HTTP " + (int)response.StatusCode);
                        }
                        // Give the core a bounded chance to remove its adapter
                        // before process termination.
                        for (int i = 0; i < 20 && adapterReady.Invoke(); i++) await Task.Delay(100);
                    }
                    catch (Exception ex) { Log.Write("tun-cleanup", ex.ToString()); }
                    // Kill runs only if the process survived the API shutdown, with up to 3000 ms
                    // for it to exit; a failed API call is logged and does not prevent this.
                    if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); }
                }
                process.Dispose(); process = null;
            }
            if (job != null) { job.Dispose(); job = null; }
            if (control != null) { control.Dispose(); control = null; }
            secret = null;
            port = 0;
            apiPort = 0;
            nodes = new Node[0];
            selected = null;
            // Removing the runtime config keeps the API secret in it from outliving the core.
            store.Delete("tun-runtime.json");
            Log.FlushTraffic();
            Lifecycle("stop-completed", reason, null, elapsed.ElapsedMilliseconds);
        }

        /// <summary>
        /// The timer is disposed first so that no new tick starts during the blocking final stop.
        /// </summary>
        public void Dispose()
        {
            monitor.Dispose();
            Stop().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Reads the IPv4 forwarding table through iphlpapi, where the table is a 32-bit row count
    /// followed by fixed 56-byte rows.
    /// </summary>
    internal static class Routes
    {
        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);

        internal static bool HasDefault(int interfaceIndex)
        {
            int size = 0;
            // The first call passes no buffer and is used only to learn the required size in
            // bytes.
            GetIpForwardTable(IntPtr.Zero, ref size, false);
            // Anything smaller than the 4-byte count header means there is no table to read.
            if (size < 4) return false;
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                if (GetIpForwardTable(table, ref size, false) != 0) return false;
                int count = Marshal.ReadInt32(table);
                // The bound stops at the reported count or at the last row that fully fits in the
                // buffer, computed in long; for 2 rows the buffer must be at least 4 + 2 × 56 =
                // 116 bytes.
                for (int i = 0; i < count && 4L + (i + 1L) * 56 <= size; i++)
                {
                    IntPtr row = IntPtr.Add(table, 4 + i * 56);
                    // The mask is read at offset 4 and the interface index at offset 16 within
                    // each row.
                    int mask = Marshal.ReadInt32(row, 4);
                    int index = Marshal.ReadInt32(row, 16);
                    // A row counts when it is on the requested interface and its mask, read as a
                    // raw 32-bit integer, is either 0 or 128.
                    if (index == interfaceIndex && (mask == 0 || mask == 128)) return true;
                }
                return false;
            }
            finally { Marshal.FreeHGlobal(table); }
        }
    }

    /// <summary>
    /// Plain data holder for an available update: version, URL and notes, plus internal installer
    /// and portable release entries.
    /// </summary>
    public sealed class UpdateOffer
    {
        public string Version;
        public string Url;
        public string Notes;
        internal InstallerRelease Installer;
        internal InstallerRelease Portable;
    }
}
