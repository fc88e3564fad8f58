/*
 * Runs a local proxy core process and manages the system proxy setting around it. A non-TUN start
 * takes one of two paths. The legacy path writes a config, launches the process and publishes the
 * system proxy. The persistent path keeps one core running paused, with its groups on REJECT, and
 * makes it live through the core's HTTP controller. TUN starts are handed to TunHostClient. Public
 * entry points queue through Engine, which runs one action at a time on a single semaphore, and
 * the internal methods ending in Core run inside it. The loaded* fields, selectedProxy, Paused and
 * the controller settings record what the running core has confirmed: SetLoaded fills them and
 * ClearSwitchState wipes them whenever the core stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace Quarirel
{
    /// <summary>
    /// One instance owns at most one core session at a time: either a child process it launched or
    /// a TUN session hosted by TunHostClient. It also holds ownership of the system proxy setting
    /// it published.
    /// </summary>
    public sealed class Core : IFastConnection, IConnection, IDisposable, IPersistentConnection, IPreparableConnection
    {
        readonly DataStore store;
        readonly EncryptedLog log;
        Process process;
        /// <summary>
        /// Handle returned by runtime.AttachJob for the launched process. When it is null,
        /// UsesInheritedJob is set and pause or reconfiguration falls back to stopping the core.
        /// StopCore disposes it.
        /// </summary>
        v2rayN.Job job;
        /// <summary>
        /// Non-null only while this instance has published the system proxy. It holds the setting
        /// to put back and the server string that was written, and it is mirrored in
        /// proxy-owner.bin so Recover can undo it after an abnormal exit.
        /// </summary>
        ProxyOwnership owner;
        readonly string executable;
        /// <summary>
        /// True while the TUN helper hosts the session. Running, ProxyEnabled and Healthy then
        /// ignore the local process entirely.
        /// </summary>
        bool tunRunning;
        /// <summary>
        /// Selects StartLegacy for non-TUN starts. It also makes PrepareStandby a no-op and makes
        /// PauseCore always stop the core.
        /// </summary>
        readonly bool legacyFlow;
        readonly CoreRuntimeOptions runtime;
        readonly Func<ProxySnapshot> queryProxy;
        readonly Action<ProxySnapshot> applyProxy;
        /// <summary>
        /// Set once by RestoreProxyOnWindowsSessionEnd and never cleared. From then on,
        /// EnableSystemProxy throws OperationCanceledException instead of publishing.
        /// </summary>
        bool sessionEnded;
        /// <summary>
        /// Last reason written by RecordHealthFailure. A repeated failure with the same reason is
        /// not logged again, and a successful health check resets it to null.
        /// </summary>
        string lastHealthFailure;
        /// <summary>
        /// Minute bucket, counted from winInetClock, to which the contents of winInetMessages
        /// belong.
        /// </summary>
        long winInetMinute;
        internal const string LocalCoreConnectionTimeout = "本机连接代理核心超时，请上传日志联系支持";
        /// <summary>
        /// Written by CheckLoopback, which can run outside the engine gate, hence volatile. While
        /// it is true, background preparation is skipped and StartManaged re-checks loopback before
        /// launching.
        /// </summary>
        volatile bool loopbackUnavailable;
        bool backgroundClosed;
        /// <summary>
        /// True once SetLoaded has run for a core launched with the persistent config and reachable
        /// through the controller. ClearSwitchState resets it.
        /// </summary>
        bool persistentConfig;
        int controllerPort;
        string controllerSecret;
        /// <summary>
        /// String keys computed by CoreConfig for the loaded rules, and for rules plus custom list
        /// plus pool. SameConfiguration compares them against a new request to decide whether a
        /// reload is needed.
        /// </summary>
        string loadedRoutingKey;
        string loadedConfigurationKey;
        /// <summary>
        /// Earliest time PrepareStandby may try again after a failed background start.
        /// DateTimeOffset.MinValue means no cooldown is in force.
        /// </summary>
        DateTimeOffset backgroundRetryAfter;
        CorePreparation preparation;
        /// <summary>
        /// HttpClient for the core's controller API, created by CreateController with the bearer
        /// secret. It is null whenever no managed core is up.
        /// </summary>
        HttpClient control;
        HashSet<string> loadedNodes;
        ConnectionMode loadedMode;
        RuleSet loadedRules;
        string[] loadedCustom;
        string selectedProxy;
        Dictionary<string, JObject> loadedLabels;
        /// <summary>
        /// Set when a reload and its rollback could both not be confirmed, yet traffic still
        /// forwarded. While it is set, SameConfiguration and CanSwitch refuse the fast paths.
        /// </summary>
        bool configurationUnconfirmed;
        /// <summary>
        /// Returns 0 when no process is held or its Id can no longer be read. This lets log and
        /// diagnostic code call it at any point in the lifecycle.
        /// </summary>
        int TracePid() { try { return process == null ? 0 : process.Id; } catch (InvalidOperationException) { return 0; } }
        public int Port { get; private set; }
        /// <summary>
        /// Under TUN the session counts as running without a local process. Otherwise the process
        /// must exist and not have exited, and an unreadable process also reads as not running.
        /// </summary>
        public bool Running
        {
            get
            {
                if (tunRunning) return true;
                var p = process;
                try { return p != null && !p.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }
        /// <summary>
        /// Public constructor. It uses the default system proxy query with diagnostics, the legacy
        /// proxy setter, a launch guard that completes at once, and the persistent (non-legacy)
        /// flow.
        /// </summary>
        public Core(DataStore store, EncryptedLog log, string executable = null) : this(store, log, executable, null, LegacyProxySetting.Apply, delegate { return Task.CompletedTask; }, false, null) { }
        readonly object systemProxyGate = new object();
        /// <summary>
        /// Distinct system proxy query messages already logged in the current minute, capped at 16
        /// per minute by RecordWinInetQuery.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> winInetMessages = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        readonly System.Diagnostics.Stopwatch winInetClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Single-slot gate that Engine acquires around every queued action. No action run under it
        /// may queue another Engine action, or it would wait on itself forever.
        /// </summary>
        readonly System.Threading.SemaphoreSlim engineGate = new System.Threading.SemaphoreSlim(1);
        readonly object backgroundGate = new object();
        /// <summary>
        /// Token source for background preparation. CancelBackground cancels it and replaces it,
        /// and Dispose cancels it for good.
        /// </summary>
        CancellationTokenSource background = new CancellationTokenSource();
        /// <summary>
        /// Starts true because no core is live. It only becomes false after an activation or reload
        /// has been confirmed.
        /// </summary>
        public bool Paused { get; private set; } = true;
        Node[] loadedPool = new Node[0];
        readonly object preparationGate = new object();
        /// <summary>
        /// Collector for DNS-related core output from the current managed launch. It is replaced on
        /// each launch and cleared by StopCore, so TakeDnsNotice returns null when nothing is
        /// running.
        /// </summary>
        volatile CoreDnsDiagnostics dnsDiagnostics;

        internal Core(DataStore store, EncryptedLog log, string executable, Func<ProxySnapshot> queryProxy, Action<ProxySnapshot> applyProxy, Func<DataStore, string, CancellationToken, Task> launchGuard, bool legacyFlow = false, CoreRuntimeOptions runtime = null)
        {
            this.store = store; this.log = log;
            // When no path is given, the core executable is expected in a core folder next to the
            // application's base directory.
            this.executable = executable ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "mihomo.exe");
            // The default query also feeds its diagnostic messages into RecordWinInetQuery, which
            // rate-limits them before logging.
            this.queryProxy = queryProxy ?? delegate { return LegacyProxySetting.QueryWithDiagnostics(RecordWinInetQuery); };
            this.applyProxy = applyProxy;
            this.legacyFlow = legacyFlow;
            this.runtime = runtime ?? new CoreRuntimeOptions();
        }
        /// <summary>
        /// Crash recovery, meant to run before any start. It first restores the system proxy from
        /// the saved ownership record, then cleans up the core process recorded in
        /// core-process.bin, and finally kills the process recorded in the ownership record if it
        /// is still the same program.
        /// </summary>
        public void Recover()
        {
            // Assigning to owner here lets RestoreProxy use the saved snapshot. RestoreProxy then
            // clears owner and deletes the record.
            var recovered = owner = store.LoadSecret<ProxyOwnership>("proxy-owner.bin");
            RestoreProxy();
            RecoverCoreIdentity();
            if (recovered == null) return;
            try
            {
                // The process is killed only if its start time and executable path both match the
                // record. A PID reused by an unrelated program is therefore left alone.
                using (var p = Process.GetProcessById(recovered.Pid))
                    if (SameStart(p, recovered.Started) &&
                        string.Equals(p.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(); p.WaitForExit(3000); }
            }
            catch (ArgumentException) { }
            catch (Exception e) { log.Write("core-recovery", e.ToString()); }
            // Any runtime config left over from the previous run is discarded, whether or not a
            // process was found.
            store.Delete("runtime.json");
        }
        public Task Start(Node node, ConnectionMode mode, RuleSet rules, string[] custom, CancellationToken token)
        {
            return StartPool(node, mode, rules, custom, new Node[] { node }, token);
        }

        /// <summary>
        /// The node list is copied to an array before the action is queued. Later changes to the
        /// caller's sequence cannot affect a start that is still waiting for the gate.
        /// </summary>
        public Task StartPool(Node node, ConnectionMode mode, RuleSet rules, string[] custom, IEnumerable<Node> nodes, CancellationToken token)
        {
            var pool = (nodes ?? new Node[0]).ToArray();
            return Engine(delegate { return StartPoolCore(node, mode, rules, custom, pool, token); }, token);
        }
        async Task StartPoolCore(Node node, ConnectionMode mode, RuleSet rules, string[] custom, IEnumerable<Node> nodes, CancellationToken token)
        {
            // The addresses of the target node and the pool are registered with the log before any
            // output is written.
            log.RegisterNodeAddresses(new[] { node }.Concat(nodes));
            var timer = Stopwatch.StartNew();
            var id = Guid.NewGuid().ToString("N");
            // Each stage record carries the same operation id and the elapsed time since begin, so
            // one start can be followed through the log.
            Action<string> stage = name => log.Write("proxy-lifecycle", new JObject {
                ["id"]=id,["action"]="start",["stage"]=name,["elapsed_ms"]=timer.ElapsedMilliseconds,
                ["mode"]=mode.ToString(),["node"]=ProxyTrace.Node(node),["pid"]=TracePid()}.ToString());
            stage("begin");
            // Every mode except TUN returns from this branch. The code after it only handles TUN.
            if (mode != ConnectionMode.Tun)
            {
                if (legacyFlow) await StartLegacy(node, mode, rules, custom, token, stage);
                else await ActivatePersistent(node, mode, rules, custom, nodes, token, stage);
                return;
            }
            // An active TUN session with a live helper is reused. Otherwise any local core or
            // stale TUN state is stopped first.
            if (!tunRunning || !TunHostClient.Running) await StopCore();
            token.ThrowIfCancellationRequested();
            if (mode == ConnectionMode.Tun)
            {
                if (!Product.SupportsTun)
                    throw new ClientFailure("TUN 模式仅支持 Windows 10 和 Windows 11", false, false);
                try
                {
                    log.Write("tun-start-context", new JObject {
                        ["id"]=id,["helper_running"]=TunHostClient.Running,["tun_active"]=tunRunning,
                        ["selected_id"]=selectedProxy,["target"]=ProxyTrace.Node(node),["port_before"]=Port}.ToString());
                    stage(TunHostClient.Running ? "tun-helper-reuse" : "tun-elevation-request");
                    await TunHostClient.Start(token);
                    // Duplicates are removed by Id and the first occurrence is kept, so the target
                    // stays first. For example, node A with nodes B, A, C gives A, B, C.
                    var pool = new[] { node }.Concat(nodes ?? new Node[0]).GroupBy(n => n.Id).Select(g => g.First()).ToArray();
                    var result = await TunHostClient.Call(new JObject { ["action"] = "start", ["operation"] = id, ["uri"] = node.Uri, ["uris"] = new JArray(pool.Select(n => n.Uri)) }, token);
                    // The mixed port is the one the helper reports. The TUN session then records
                    // its pool, mode and selection, which CanSwitch and SwitchTun rely on.
                    Port = (int)result["port"];
                    tunRunning = true;
                    loadedNodes = new HashSet<string>(pool.Select(n => n.Id));
                    selectedProxy = node.Id;
                    loadedMode = ConnectionMode.Tun;
                    stage("tun-connected");
                    return;
                }
                catch (Exception ex)
                {
                    stage("tun-failed");
                    log.Write("proxy-start-error", "id=" + id + "\n" + ex);
                    // Cleanup errors are swallowed, so the original start failure is what
                    // propagates. A reused session is gone with the helper, so it no longer counts.
                    if (TunHostClient.Running) { try { await StopTunHelper(id); } catch { } }
                    tunRunning = false; Port = 0;
                    throw;
                }
            }

        }

        /// <summary>
        /// Returns true only if a TCP connect to the loopback port completes within the timeout.
        /// Cancelling the token always throws rather than returning false.
        /// </summary>
        internal static async Task<bool> ProbeLocalPort(int port, CancellationToken token,
            int timeoutMilliseconds = 250, Func<TcpClient, int, Task> connector = null)
        {
            token.ThrowIfCancellationRequested();
            using (var tcp = new TcpClient())
            {
                try
                {
                    // The connector parameter replaces the real connect, and receives the client
                    // and the port.
                    var attempt = connector == null ? tcp.ConnectAsync(IPAddress.Loopback, port) : connector(tcp, port);
                    var timeout = Task.Delay(timeoutMilliseconds, token);
                    // If the 250 ms default elapses first, the delay task wins and the port is
                    // reported as unreachable.
                    if (await Task.WhenAny(attempt, timeout) != attempt)
                    {
                        // Closing the client ends the pending attempt. The continuation reads the
                        // exception of a faulted attempt, so it never surfaces as an unobserved
                        // task exception.
                        tcp.Close();
                        attempt.ContinueWith(t => { var observed = t.Exception; },
                            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                        // A cancelled token also completes the delay task, which arrives here.
                        // This check turns that case into an OperationCanceledException instead of
                        // false.
                        token.ThrowIfCancellationRequested();
                        return false;
                    }
                    await attempt;
                    token.ThrowIfCancellationRequested();
                    return true;
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    token.ThrowIfCancellationRequested();
                    return false;
                }
            }
        }
        /// <summary>
        /// Builds the launch arguments: -t for a test-only run, -d for the data store root, and -f
        /// for the config file, which defaults to runtime.json in the store. Both output streams
        /// are redirected so the caller can read or log them.
        /// </summary>
        ProcessStartInfo Info(bool test, string file = null)
        {
            return new ProcessStartInfo(executable, (test ? "-t " : "") + "-d \"" + store.Root + "\" -f \"" + (file ?? store.PathFor("runtime.json")) + "\"")
            { WorkingDirectory = store.Root, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
        }
        /// <summary>
        /// Validates a config by running the core in test mode. It polls up to 100 times at 100 ms,
        /// about 10 seconds, before killing the process and failing, and a nonzero exit code is
        /// reported as a ClientFailure.
        /// </summary>
        async Task Check(CancellationToken token, string file = null)
        {
            using (var check = new Process { StartInfo = Info(true, file) })
            {
                check.Start();
                // Both output streams are drained from the start, so a child writing a lot of
                // output cannot block on a full pipe while it is polled.
                var stdout = check.StandardOutput.ReadToEndAsync();
                var stderr = check.StandardError.ReadToEndAsync();
                try
                {
                    // If the token is cancelled, Task.Delay throws, and the finally block kills a
                    // test process that is still running.
                    for (int i = 0; !check.HasExited && i < 100; i++) await Task.Delay(100, token);
                    if (!check.HasExited) { check.Kill(); throw new ClientFailure("核心配置校验超时", false, false); }
                    log.Write("core-config-check", await stdout + await stderr);
                    if (check.ExitCode != 0)
                        throw new ClientFailure("节点或分流配置不被核心接受，请切换线路", false, false);
                }
                finally { if (!check.HasExited) check.Kill(); }
            }
        }
        /// <summary>
        /// Bit 2 is what SystemProxyState reports as manual proxy enabled. The setting counts as
        /// intact only while that bit is set and the server is exactly the address this instance
        /// wrote.
        /// </summary>
        public bool ProxyIntact()
        {
            var state = queryProxy();
            return owner != null && (state.Flags & 2) != 0 && state.Server == owner.OwnedServer;
        }

        /// <summary>
        /// Returns false with a logged reason when the session is not serving. The reasons are: the
        /// TUN helper or its core is down, the local core has exited, or the system proxy no longer
        /// points at this instance. A failing system proxy query is the one case that throws.
        /// </summary>
        public async Task<bool> Healthy()
        {
            if (tunRunning)
            {
                if (!TunHostClient.Running) return RecordHealthFailure("tun-helper-exited");
                try
                {
                    var status = await TunHostClient.Call(new JObject { ["action"] = "status" }, CancellationToken.None);
                    // A status without running true is unhealthy. An explicit core_running false
                    // is reported as the core having exited, and anything else as not ready.
                    if (!((bool?)status["running"]).GetValueOrDefault())
                        return RecordHealthFailure(((bool?)status["core_running"]) == false
                            ? "tun-core-exited" : "tun-not-ready", status);
                }
                catch (Exception e) { return RecordHealthFailure("tun-status-query-failed", NetworkDiagnostics.Failure(e)); }
            }
            else
            {
                if (!Running)
                {
                    // The exit code is included only when the process is known to have exited. It
                    // stays null when there is no process at all.
                    int? exitCode = null;
                    try { var p = process; if (p != null && p.HasExited) exitCode = p.ExitCode; }
                    catch (InvalidOperationException) { }
                    return RecordHealthFailure("core-not-running", new JObject { ["exit_code"] = exitCode });
                }
                ProxySnapshot state;
                // The query failure is logged under its own reason and then rethrown, so the
                // caller sees the exception rather than a plain false.
                try { state = queryProxy(); }
                catch (Exception e)
                {
                    RecordHealthFailure("wininet-query-failed", NetworkDiagnostics.Failure(e));
                    throw;
                }
                var expected = owner;
                // Uses the same test as ProxyIntact, but logs the system proxy state with
                // addresses reduced to presence flags.
                if (expected == null || (state.Flags & 2) == 0 || state.Server != expected.OwnedServer)
                    return RecordHealthFailure("wininet-proxy-mismatch", SystemProxyState(state, expected));
            }
            // Clearing the stored reason makes the next failure log again even if it repeats an
            // earlier reason.
            Interlocked.Exchange(ref lastHealthFailure, null);
            return true;
        }

        /// <summary>
        /// Publishes the system proxy for the current Port once per ownership. The call does
        /// nothing if this instance already owns the setting. Process must be set, because its id
        /// and start time are recorded for recovery.
        /// </summary>
        void EnableSystemProxy(CancellationToken token, Action beforeApply = null)
        {
            lock (systemProxyGate)
            {
                // After a Windows session end nothing may be published again, even by a start that
                // was already in progress.
                if (sessionEnded) throw new OperationCanceledException();
                if (owner != null) return;
                // The current setting is captured before anything is changed. RestoreProxy later
                // writes this Before snapshot back.
                owner = new ProxyOwnership
                {
                    Before = queryProxy(),
                    OwnedServer = "127.0.0.1:" + Port,
                    Pid = process.Id,
                    Started = process.StartTime.ToUniversalTime().Ticks,
                    Id = Guid.NewGuid().ToString("N")
                };
                // The ownership record is saved before the setting is applied, so a crash after
                // applying still leaves Recover something to undo. If cancellation stops things
                // here, RestoreProxy later finds the setting is not ours and only drops the
                // record.
                store.SaveSecret("proxy-owner.bin", owner);
                token.ThrowIfCancellationRequested();
                if (beforeApply != null) beforeApply();
                // Flags 3 includes bit 2, which the checks here read as the manual proxy. The
                // bypass list keeps local names and loopback addresses off the proxy.
                applyProxy(new ProxySnapshot
                {
                    Flags = 3,
                    Server = owner.OwnedServer,
                    Bypass = "<local>;localhost;127.*;[::1]",
                    Pac = ""
                });
            }
        }
        /// <summary>
        /// Gives up ownership of the system proxy. The saved setting is written back only if the
        /// current one still points at our server, so a change made by someone else in the meantime
        /// is kept. In both cases the record and owner are cleared.
        /// </summary>
        void RestoreProxy(bool endSession = false)
        {
            lock (systemProxyGate)
            {
                // The marker is set even when nothing is owned, so a publish that comes later is
                // still blocked.
                if (endSession) sessionEnded = true;
                if (owner == null) return;
                var current = queryProxy();
                var ours = (current.Flags & 2) != 0 && current.Server == owner.OwnedServer;
                if (ours) applyProxy(owner.Before);
                log.Write("proxy-restore", ours ? "original-system-proxy-restored" : "external-change-preserved");
                store.Delete("proxy-owner.bin");
                owner = null;
            }
        }
        // Called by the application after Windows reports logoff/shutdown. The
        // marker prevents a later start from publishing the system proxy again.
        internal void RestoreProxyOnWindowsSessionEnd()
        {
            RestoreProxy(endSession: true);
        }
        /// <summary>
        /// Cancelling background work first makes any queued preparation that has not yet entered
        /// the gate give up, instead of starting a core after this stop.
        /// </summary>
        public Task Stop()
        {
            CancelBackground();
            return Engine(StopCore, CancellationToken.None);
        }
        /// <summary>
        /// Tears down in a fixed order: clear controller state, stop the TUN helper, restore the
        /// system proxy, kill the process, then release the job and config. Port, job and
        /// runtime.json are reset even when a step throws.
        /// </summary>
        async Task StopCore()
        {
            dnsDiagnostics = null;
            backgroundRetryAfter = DateTimeOffset.MinValue;
            var timer = Stopwatch.StartNew();
            var id = Guid.NewGuid().ToString("N");
            log.Write("proxy-stop", new JObject{["id"]=id,["stage"]="begin",["pid"]=TracePid(),
                ["tun"]=tunRunning,["owns_proxy"]=owner!=null}.ToString());
            // Disposes the controller client and resets every loaded field, so no later switch can
            // act on a core that is going away.
            ClearSwitchState();
            if (tunRunning)
            {
                if (TunHostClient.Running) await StopTunHelper(id);
                tunRunning = false;
            }
            try
            {
                log.Write("proxy-stop", "id="+id+" stage=restore-system-proxy elapsed_ms="+timer.ElapsedMilliseconds);
                // The system proxy is reverted before the process is killed, and the finally block
                // still kills the process if the restore throws.
                try { RestoreProxy(); }
                finally
                {
                    if (process != null)
                    {
                        log.Write("proxy-stop", "id="+id+" stage=stop-core pid="+TracePid()+" elapsed_ms="+timer.ElapsedMilliseconds);
                        try
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                                // A process that does not exit within 3 seconds raises an
                                // IOException. It is still disposed and dropped, so the next start
                                // does not reuse it.
                                if (!process.WaitForExit(3000))
                                    throw new IOException("核心停止超时");
                            }
                        }
                        finally { process.Dispose(); process = null; }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Write("proxy-stop-error", "id="+id+" elapsed_ms="+timer.ElapsedMilliseconds+"\n"+ex);
                throw;
            }
            finally
            {
                if (job != null) { job.Dispose(); job = null; }
                Port = 0; store.Delete("runtime.json");
            }
            // These steps run only after a clean stop. A failed stop keeps core-process.bin, so
            // RecoverCoreIdentity can find the process on the next start.
            store.Delete("core-process.bin");
            log.FlushTraffic();
            log.Write("proxy-stop", new JObject{["id"]=id,["stage"]="completed",["elapsed_ms"]=timer.ElapsedMilliseconds}.ToString());
        }

        /// <summary>
        /// Stops the TUN helper and waits for it to exit. The log text it returns is then saved to
        /// encrypted store files, and save failures are logged only by exception type.
        /// </summary>
        async Task StopTunHelper(string operationId)
        {
            var result = await TunHostClient.Call(new JObject { ["action"] = "stop", ["operation"] = operationId }, CancellationToken.None);
            try { await TunHostClient.WaitForExit(); }
            finally
            {
                try
                {
                    if (result["logs"] != null)
                        store.Write("tun-diagnostics.enc", Validation.Utf8.GetBytes((string)result["logs"]));
                    if (result["priority_logs"] != null)
                        store.Write("tun-diagnostics-priority.enc", Validation.Utf8.GetBytes((string)result["priority_logs"]));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    log.Write("tun-log-save", e.GetType().Name);
                }
            }
        }
        /// <summary>
        /// Stops any session synchronously, then closes the background token source permanently so
        /// later PrepareStandby calls fail with ObjectDisposedException, and finally clears any
        /// preparation.
        /// </summary>
        public void Dispose()
        {
            try { Stop().GetAwaiter().GetResult(); }
            finally {
                lock (backgroundGate) if (!backgroundClosed) { background.Cancel(); background.Dispose(); backgroundClosed = true; }
                if (preparation != null) preparation.Clear(true).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Logs system proxy query diagnostics at most 16 distinct messages per clock minute, and
        /// drops repeats within the minute. For example, ElapsedMilliseconds 125000 falls in minute
        /// 2, and crossing into minute 3 empties the set.
        /// </summary>
        void RecordWinInetQuery(string message)
        {
            lock (winInetMessages)
            {
                var minute = winInetClock.ElapsedMilliseconds / 60000;
                if (minute != winInetMinute) { winInetMessages.Clear(); winInetMinute = minute; }
                if (winInetMessages.Count >= 16 || !winInetMessages.Add(message)) return;
            }
            // The write happens outside the lock, so a slow log never holds up other query
            // callbacks.
            var logger = log; if (logger != null) logger.Write("system-proxy-query", message);
        }

        /// <summary>
        /// Exchange returns the previous reason, so only a change of reason is logged. The method
        /// always returns false, which lets health checks return its result directly.
        /// </summary>
        bool RecordHealthFailure(string reason, JObject details = null)
        {
            if (Interlocked.Exchange(ref lastHealthFailure, reason) != reason)
                log.Write("proxy-health", new JObject {
                    ["reason"] = reason, ["tun"] = tunRunning, ["mixed_port"] = Port, ["details"] = details
                }.ToString());
            return false;
        }
        /// <summary>
        /// Reports which of bits 2, 4 and 8 are set and whether addresses are present. It never
        /// includes the addresses themselves.
        /// </summary>
        static JObject SystemProxyState(ProxySnapshot current, ProxyOwnership owned)
        {
            return new JObject {
                ["manual_enabled"] = (current.Flags & 2) != 0,
                ["pac_enabled"] = (current.Flags & 4) != 0,
                ["auto_detect_enabled"] = (current.Flags & 8) != 0,
                ["manual_address_present"] = !string.IsNullOrEmpty(current.Server),
                ["pac_address_present"] = !string.IsNullOrEmpty(current.Pac),
                ["owned_by_client"] = owned != null,
                ["client_address_matches"] = owned == null ? (bool?)null : current.Server == owned.OwnedServer
            };
        }

        /// <summary>
        /// Builds a diagnostic object from a single read of the port, API port and pid, so the
        /// fields agree with each other. Each system query is wrapped separately, so one failure
        /// only adds an error field.
        /// </summary>
        internal JObject DiagnosticSnapshot()
        {
            var port = Port;
            var apiPort = controllerPort;
            var pid = TracePid();
            var snapshot = new JObject {
                ["core_pid"] = pid,
                ["core_running"] = tunRunning ? (bool?)null : Running,
                ["paused"] = tunRunning ? (bool?)null : Paused,
                ["tun_helper_running"] = TunHostClient.Running,
                ["mixed_port"] = port,
                ["api_port"] = apiPort,
                ["loaded_dns_backup_count"] = loadedRules?.DnsBackup.Length,
                ["configuration_unconfirmed"] = configurationUnconfirmed
            };
            try { snapshot["network_available"] = NetworkInterface.GetIsNetworkAvailable(); }
            catch (Exception e) { snapshot["network_query_error"] = NetworkDiagnostics.Failure(e); }
            try { snapshot["wininet"] = SystemProxyState(queryProxy(), owner); }
            catch (Exception e) { snapshot["wininet_query_error"] = NetworkDiagnostics.Failure(e); }
            // Listener inspection is skipped when there is no local process or no port, for
            // example under TUN after a stop.
            if (pid == 0 || port == 0) return snapshot;
            try
            {
                var owners = runtime.Inspect(port, apiPort);
                snapshot["mixed_listener"] = DescribeListener(owners.ProxyTcp, pid);
                if (apiPort != 0) snapshot["api_listener"] = DescribeListener(owners.ApiTcp, pid);
            }
            catch (Exception e) { snapshot["listener_query_error"] = NetworkDiagnostics.Failure(e); }
            return snapshot;
        }

        /// <summary>
        /// Classifies the PIDs listening on a port. An empty set gives absent, exactly the core's
        /// PID gives owned, and any other set, such as the core plus another PID, gives
        /// foreign-or-shared.
        /// </summary>
        static string DescribeListener(System.Collections.Generic.HashSet<int> owners, int pid)
        {
            return owners.Count == 0 ? "absent"
                : (owners.Count == 1 && owners.Contains(pid) ? "owned" : "foreign-or-shared");
        }

        CoreDnsDiagnostics BeginDnsDiagnostics()
        {
            var diagnostics = new CoreDnsDiagnostics(log);
            dnsDiagnostics = diagnostics;
            return diagnostics;
        }

        internal string TakeDnsNotice() { return dnsDiagnostics == null ? null : dnsDiagnostics.TakeNotice(); }

        /// <summary>
        /// True when runtime.AttachJob returned no job for the current process. PauseCore then
        /// stops rather than pauses, and EnsureStandby restarts the core on any configuration
        /// change.
        /// </summary>
        internal bool UsesInheritedJob { get; private set; }

        /// <summary>
        /// Records the PID together with the UTC start time, so recovery can tell the same process
        /// apart from a reused PID.
        /// </summary>
        void SaveCoreIdentity()
        {
            store.SaveSecret("core-process.bin", new CoreProcessIdentity {
                Pid = process.Id,
                Started = process.StartTime.ToUniversalTime().Ticks
            });
        }

        /// <summary>
        /// Windows keeps a process's start time exactly; Mono works it out from /proc on every
        /// read, which varies by less than one 10 ms clock tick.
        /// </summary>
        static bool SameStart(Process process, long started)
        {
            var ticks = process.StartTime.ToUniversalTime().Ticks;
            // Off Windows, the times match if they are less than 10 ms apart, which is 100000
            // ticks. For example, records 40000 ticks apart count as the same process, while
            // 150000 ticks apart do not.
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? ticks == started : Math.Abs(ticks - started) < TimeSpan.TicksPerMillisecond * 10;
        }

        /// <summary>
        /// Kills a core left behind by an earlier run if it is still the same executable with the
        /// same start time. Unlike Recover, an unexpected failure here keeps the identity file and
        /// stops the start with a ClientFailure.
        /// </summary>
        void RecoverCoreIdentity()
        {
            CoreProcessIdentity identity = store.LoadSecret<CoreProcessIdentity>("core-process.bin");
            if (identity == null) return;
            try
            {
                using (Process previous = Process.GetProcessById(identity.Pid))
                {
                    if (SameStart(previous, identity.Started) &&
                        string.Equals(previous.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    {
                        previous.Kill();
                        // Polled: Mono's timed WaitForExit gives up at once on a process it did not start.
                        if (!SpinWait.SpinUntil(() => previous.HasExited, 3000)) throw new IOException("Previous owned core did not exit");
                        log.Write("core-recovery", "owned-core-identity-cleaned pid=" + identity.Pid);
                    }
                }
                store.Delete("core-process.bin");
            }
            catch (ArgumentException) { store.Delete("core-process.bin"); }
            catch (InvalidOperationException) { store.Delete("core-process.bin"); }
            catch (Exception e)
            {
                log.Write("core-recovery", e.ToString());
                throw new ClientFailure("无法管理核心进程，请关闭客户端后重新启动", false, false);
            }
        }

        /// <summary>
        /// Legacy non-TUN start. It builds a full config for one node, replaces any running core,
        /// waits one second for an early exit and then publishes the system proxy. Any failure
        /// stops whatever was started and rethrows.
        /// </summary>
        async Task StartLegacy(Node node, ConnectionMode mode, RuleSet rules, string[] custom,
            CancellationToken token, Action<string> stage)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if (!File.Exists(executable)) throw new ClientFailure("找不到 Mihomo 核心，请重新解压完整客户端", false, false);
                stage("legacy-build-config");
                // Binding port 0 lets the system choose a free loopback port. The listener is
                // stopped again so the core can bind that port itself.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // The config is built before the old core is stopped, so the old session keeps
                // serving while it is built.
                var config = await Task.Run(() => CoreConfig.Build(node, mode, rules, custom, port), token);
                token.ThrowIfCancellationRequested();
                stage("legacy-stop-old-core");
                await StopCore();
                token.ThrowIfCancellationRequested();
                Port = port;
                store.Write("runtime.json", Validation.Utf8.GetBytes(config.ToString()));
                stage("legacy-launch-core");
                process = new Process { StartInfo = Info(false), EnableRaisingEvents = true };
                // The output handlers are attached before Start, because BeginOutputReadLine only
                // delivers lines to handlers that already exist.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) log.ObserveCoreOutput("core", e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) log.ObserveCoreOutput("core-error", e.Data); };
                process.Start();
                job = runtime.AttachJob(process, log);
                UsesInheritedJob = job == null;
                // The identity is saved right after Start, before the one-second wait, so a crash
                // during that wait still leaves a record for recovery.
                SaveCoreIdentity();
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                stage("legacy-one-second-exit-check");
                // A core that exits within 1000 ms is treated as a failed start. A core still
                // running at that point is taken as up, without probing its port.
                var exitedEarly = await Task.Run(() => process.WaitForExit(1000), token);
                token.ThrowIfCancellationRequested();
                if (exitedEarly) throw new ClientFailure("核心启动失败，请查看加密诊断日志", false, false);
                stage("legacy-save-system-proxy");
                EnableSystemProxy(token, () => stage("legacy-apply-system-proxy"));
                stage("connected");
            }
            catch (Exception e)
            {
                stage("legacy-failed");
                log.Write("proxy-start-error", "legacy-flow\n" + e);
                // Cleanup errors are logged separately, so the original start failure is the
                // exception that propagates.
                try { await StopCore(); } catch (Exception ex) { log.Write("proxy-start-cleanup", ex.ToString()); }
                throw;
            }
        }

        /// <summary>
        /// Runs the runtime's loopback self-check and logs it with the calling context. Any result
        /// other than connected marks loopback unavailable, which later starts check before
        /// launching.
        /// </summary>
        internal async Task<bool> CheckLoopback(CancellationToken token, string reason, int pid = 0, int apiPort = 0)
        {
            var current = await runtime.CheckLoopback(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            current["reason"] = reason;
            current["core_pid"] = pid;
            current["core_api_port"] = apiPort;
            log.Write("proxy-loopback-self-check", current.ToString());
            loopbackUnavailable = (string)current["result"] != "connected";
            return !loopbackUnavailable;
        }

        /// <summary>
        /// Launches a fresh core with the persistent config and leaves it paused. The pool is
        /// deduplicated by Id, and a null node just means the pool alone, as when EnsureStandby
        /// passes an empty pool.
        /// </summary>
        async Task StartManaged(Node node, ConnectionMode mode, RuleSet rules, string[] custom,
            IEnumerable<Node> nodes, CancellationToken token, Action<string> stage)
        {
            var pool = (node == null ? new Node[0] : new[] { node }).Concat(nodes ?? new Node[0]).GroupBy(n => n.Id).Select(g => g.First()).ToArray();
            try
            {
                await StopCore();
                token.ThrowIfCancellationRequested();
                if (loopbackUnavailable && !await CheckLoopback(token, "before-start")) throw new LoopbackUnavailable();
                if (!File.Exists(executable))
                    throw new ClientFailure("找不到 Mihomo 核心，请重新解压完整客户端", false, false);
                bool retriedApi = false;
                // There are up to three launches for port conflicts. An API connect timeout earns
                // one extra launch that does not use up an attempt, but only after a successful
                // loopback self-check.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        var ports = runtime.Allocate();
                        // The runtime must return exactly two distinct ports, each in 1 to 65535.
                        // The first becomes the mixed proxy port and the second the controller
                        // port.
                        if (ports == null || ports.Length != 2 || ports.Any(p => p < 1 || p > 65535) || ports[0] == ports[1])
                            throw new IOException("Invalid local port allocation");
                        Port = ports[0];
                        // 32 random bytes encoded in Base64 give a 44-character bearer secret, new
                        // for each launch.
                        var secret = Convert.ToBase64String(Crypto.Random(32));
                        log.Write("proxy-port", new JObject { ["stage"] = "allocated", ["attempt"] = attempt,
                            ["proxy_port"] = Port, ["api_port"] = ports[1] }.ToString());
                        stage("build-node-pool");
                        var config = await Task.Run(() => CoreConfig.BuildPersistent(rules, custom, pool, Port, ports[1], secret), token);
                        store.Write("runtime.json", Validation.Utf8.GetBytes(config.ToString(Newtonsoft.Json.Formatting.None)));
                        token.ThrowIfCancellationRequested();
                        // Optional hook called with the attempt number and both ports after the
                        // config is written and before the process starts.
                        runtime.BeforeLaunch?.Invoke(attempt, Port, ports[1]);
                        stage("launch-core");
                        var progress = new StartupBudget(runtime.StartupMilliseconds, runtime.StartupTotalMilliseconds, null, ports[1], Port);
                        process = new Process { StartInfo = Info(false), EnableRaisingEvents = true };
                        var dns = BeginDnsDiagnostics();
                        // Each output line feeds the startup progress tracker, the core log and
                        // the DNS diagnostics, in that order.
                        process.OutputDataReceived += (s, e) => { if (e.Data != null) { progress.Observe(e.Data); log.ObserveCoreOutput("core", e.Data); dns.Observe(e.Data); } };
                        process.ErrorDataReceived += (s, e) => { if (e.Data != null) { progress.Observe(e.Data); log.ObserveCoreOutput("core-error", e.Data); dns.Observe(e.Data); } };
                        process.Start();
                        job = runtime.AttachJob(process, log);
                        UsesInheritedJob = job == null;
                        SaveCoreIdentity();
                        process.BeginOutputReadLine(); process.BeginErrorReadLine();
                        // The controller client exists before the readiness wait, so the API probe
                        // and ConfirmPaused can use it.
                        CreateController(ports[1], secret);
                        stage("await-owned-ports-and-api");
                        await WaitManagedReady(Port, ports[1], secret, "REJECT", progress, token);
                        await ConfirmPaused(token);
                        token.ThrowIfCancellationRequested();
                        // The controller port and secret are kept only after the core has
                        // confirmed the paused state. SetLoaded then marks the standby as loaded
                        // and paused.
                        controllerPort = ports[1]; controllerSecret = secret;
                        SetLoaded(pool, rules, custom);
                        stage("standby-ready");
                        return;
                    }
                    catch (CoreApiConnectTimeout)
                    {
                        var failedPid = TracePid();
                        var failedApiPort = control == null ? 0 : control.BaseAddress.Port;
                        await StopCore();
                        if (!await CheckLoopback(token, "core-api-timeout", failedPid, failedApiPort))
                            throw new LoopbackUnavailable();
                        if (retriedApi) throw;
                        retriedApi = true;
                        log.Write("proxy-port", "stage=core-api-retry; loopback=connected");
                        // Decrementing cancels the loop's increment, so this extra launch reuses
                        // the current attempt number.
                        attempt--;
                    }
                    catch (PortConflict) when (attempt < 3)
                    {
                        log.Write("proxy-port", new JObject { ["stage"] = "conflict-retry", ["attempt"] = attempt }.ToString());
                        await StopCore();
                    }
                    catch (PortConflict)
                    {
                        log.Write("proxy-port", new JObject { ["stage"] = "conflict-retry", ["attempt"] = attempt }.ToString());
                        await StopCore();
                        throw new ClientFailure("本地端口持续被占用，请关闭占用程序后重试", false, false);
                    }
                }
            }
            catch (Exception e)
            {
                stage("failed");
                log.Write("proxy-start-error", e.ToString()); try { await StopCore(); } catch (Exception ex) { log.Write("proxy-start-cleanup", ex.ToString()); }
                throw;
            }
        }
        /// <summary>
        /// Throws PortConflict once the startup output has reported a bind failure. It is checked
        /// on every poll and again when the timeout fires.
        /// </summary>
        void CheckStartupBind(StartupBudget progress, int proxyPort, int apiPort)
        {
            if (!progress.BindFailed) return;
            log.Write("proxy-port", new JObject { ["stage"] = "bind-failed", ["pid"] = TracePid(),
                ["proxy_port"] = proxyPort, ["api_port"] = apiPort }.ToString());
            throw new PortConflict();
        }

        /// <summary>
        /// Polls until the core owns both ports and the controller answers a probe expecting the
        /// given selection. The wait ends with PortConflict, a failed start, CoreApiConnectTimeout
        /// or a startup timeout. The deadline is the configured total, and StartupBudget can end it
        /// sooner.
        /// </summary>
        async Task WaitManagedReady(int proxyPort, int apiPort, string secret, string selection, StartupBudget progress, CancellationToken token)
        {
            bool extended = false;
            int loggedVersion = -1;
            int apiAttempts = 0;
            int consecutiveConnectTimeouts = 0;
            string apiFailure = null;
            PortOwners owners = new PortOwners();
            // Decides which exception a timeout becomes. Two or more consecutive connect-phase
            // cancellations, with the process alive and owning both ports, point to a loopback
            // problem and yield CoreApiConnectTimeout. Any other case is an ordinary startup
            // timeout.
            Func<ClientFailure> timeout = delegate
            {
                CheckStartupBind(progress, proxyPort, apiPort);
                var state = progress.Read();
                bool localConnectTimeout = consecutiveConnectTimeouts >= 2 && !process.HasExited &&
                    runtime.Inspect(proxyPort, apiPort).OwnedBy(process.Id);
                log.Write("proxy-startup-timeout", new JObject {
                    ["reason"] = state.Elapsed >= runtime.StartupTotalMilliseconds ? "total-deadline" : "no-startup-progress",
                    ["elapsed_ms"] = state.Elapsed,["idle_ms"] = state.Idle,["last_phase"] = state.Phase,
                    ["pid"] = TracePid(),["proxy_port"] = proxyPort,["api_port"] = apiPort,
                    ["proxy_tcp_pids"] = new JArray(owners.ProxyTcp),["api_pids"] = new JArray(owners.ApiTcp),
                    ["api_attempts"] = apiAttempts,["last_api_failure"] = apiFailure,
                    ["consecutive_connect_timeouts"] = consecutiveConnectTimeouts,
                    ["local_connect_timeout"] = localConnectTimeout
                }.ToString());
                return localConnectTimeout
                    ? new CoreApiConnectTimeout()
                    : new ClientFailure("核心启动等待超时，请稍后重试", false, false);
            };
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(runtime.StartupTotalMilliseconds);
                try
                {
                    while (true)
                    {
                        deadline.Token.ThrowIfCancellationRequested();
                        CheckStartupBind(progress, proxyPort, apiPort);
                        var state = progress.Read();
                        // Remaining at or below zero means the startup budget ran out, even if the
                        // linked deadline has not fired yet.
                        if (state.Remaining <= 0) throw timeout();
                        // A progress line is logged only when the tracker's version changes, not
                        // on every poll.
                        if (state.Version != loggedVersion)
                        {
                            loggedVersion = state.Version;
                            log.Write("proxy-startup-progress", new JObject {
                                ["phase"] = state.Phase,["elapsed_ms"] = state.Elapsed,
                                ["idle_ms"] = state.Idle,["remaining_ms"] = state.Remaining,["pid"] = TracePid()}.ToString());
                        }
                        owners = runtime.Inspect(proxyPort, apiPort);
                        // Another process listening on either port makes this launch unusable, and
                        // the caller retries with new ports.
                        if (owners.Foreign(process.Id))
                        {
                            log.Write("proxy-port", new JObject {
                                ["stage"] = "foreign-listener",["proxy_port"] = proxyPort,["api_port"] = apiPort,
                                ["proxy_tcp_pids"] = new JArray(owners.ProxyTcp),["proxy_udp_pids"] = new JArray(owners.ProxyUdp),
                                ["api_pids"] = new JArray(owners.ApiTcp),["elapsed_ms"] = progress.Read().Elapsed}.ToString());
                            throw new PortConflict();
                        }
                        if (process.HasExited) throw new ClientFailure("核心启动失败，请查看加密诊断日志", false, false);
                        progress.ObservePorts(owners, process.Id);
                        // The API is probed only once both ports belong to the process. Until then
                        // the connect-timeout streak is reset.
                        if (owners.OwnedBy(process.Id))
                        {
                            int requestTimeout;
                            using (var attemptSource = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
                            {
                                // Each probe gets at most 250 ms, at most RequestMilliseconds, and
                                // at most the remaining budget, but never less than 1 ms. For
                                // example, RequestMilliseconds 1000 with 180 ms remaining gives
                                // 180 ms.
                                requestTimeout = (int)Math.Max(1, Math.Min(Math.Min(250, runtime.RequestMilliseconds), progress.Read().Remaining));
                                attemptSource.CancelAfter(requestTimeout);
                                int attempt = ++apiAttempts;
                                bool connectTimeout = false;
                                try
                                {
                                    int processId = process.Id;
                                    // The timing callback marks whether this probe failed in the
                                    // connect phase by cancellation. That mark drives the
                                    // consecutive-timeout count used by the timeout factory.
                                    await runtime.ProbeStartupApi(apiPort, secret, selection, attempt,
                                        requestTimeout, attemptSource.Token, timing => {
                                            connectTimeout = (string)timing["failed_phase"] == "connect" &&
                                                (string)timing["result"] == "cancelled";
                                            timing["pid"] = processId;
                                            log.Write("proxy-startup-api-probe", timing.ToString());
                                        });
                                    log.Write("proxy-port", new JObject { ["stage"] = "owned-and-ready",
                                        ["pid"] = process.Id, ["proxy_port"] = proxyPort,
                                        ["api_port"] = apiPort,
                                        ["elapsed_ms"] = progress.Read().Elapsed }.ToString());
                                    return;
                                }
                                catch (Exception ex) when (ex is HttpRequestException ||
                                    ex is IOException || ex is OperationCanceledException)
                                {
                                    // Cancellation by the caller propagates. A probe failure is
                                    // only recorded, and the loop keeps polling.
                                    if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();
                                    consecutiveConnectTimeouts = connectTimeout
                                        ? consecutiveConnectTimeouts + 1 : 0;
                                    apiFailure = ex is OperationCanceledException
                                        ? "probe-timeout"
                                        : ex.GetType().Name + ": " + ex.Message;
                                }
                            }
                        }
                        else consecutiveConnectTimeouts = 0;
                        // After the first second the poll interval grows from 50 ms to 100 ms. It
                        // is always capped by the remaining budget, and never less than 1 ms.
                        if (!extended && progress.Read().Elapsed >= 1000)
                        {
                            extended = true;
                            log.Write("proxy-port", "stage=dynamic-wait elapsed_ms=" + progress.Read().Elapsed);
                        }
                        int delay = (int)Math.Max(1, Math.Min(extended ? 100 : 50, progress.Read().Remaining));
                        await Task.Delay(delay, deadline.Token);
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw timeout();
                }
            }
        }
        /// <summary>
        /// Proxying counts as on under TUN, or when the local core runs unpaused and this instance
        /// owns the system proxy.
        /// </summary>
        public bool ProxyEnabled { get { return tunRunning || (Running && !Paused && owner != null); } }
        /// <summary>
        /// Serializes all core operations. The caller's token only stops the wait for the gate, and
        /// once the action starts it runs to completion under the gate, which is released in
        /// finally.
        /// </summary>
        Task Engine(Func<Task> action, CancellationToken token)
        {
            return Task.Run(async delegate { await engineGate.WaitAsync(token).ConfigureAwait(false); try { await action().ConfigureAwait(false); } finally { engineGate.Release(); } });
        }
        /// <summary>
        /// Cancels background preparation and installs a new token source for future work. After
        /// Dispose it does nothing.
        /// </summary>
        void CancelBackground()
        {
            lock (backgroundGate)
            {
                if (backgroundClosed) return;
                background.Cancel(); background.Dispose(); background = new CancellationTokenSource();
            }
        }
        /// <summary>
        /// Queues a paused standby core for the given rules and pool, without publishing anything.
        /// It is skipped under legacy flow, TUN, an active proxy, or a known loopback failure. A
        /// failure leaves a 30-second cooldown before another background launch while no core is
        /// running.
        /// </summary>
        Task PrepareStandby(Node node, RuleSet rules, string[] custom, IEnumerable<Node> nodes)
        {
            if (legacyFlow) return Task.CompletedTask;
            // The custom list is cloned when the call is made, so the queued work uses the values
            // from that moment.
            var pool = (nodes ?? new Node[0]).ToArray(); var domains = (string[])custom.Clone(); CancellationToken token;
            lock (backgroundGate) { if (backgroundClosed) return Task.FromException(new ObjectDisposedException("Core")); token = background.Token; }
            return Engine(async delegate {
                if (tunRunning || ProxyEnabled || loopbackUnavailable) return;
                // A failed startup left no proxy forwarding. Do not repeatedly
                // launch another core in the background; allow one retry after
                // the cooldown or after explicit user action.
                if (!Running && DateTimeOffset.UtcNow < backgroundRetryAfter) return;
                try
                {
                    await EnsureStandby(rules, domains, pool, token);
                    // A successful standby clears the cooldown. Cancellation is rethrown without
                    // setting one, so a Stop does not delay the next preparation.
                    backgroundRetryAfter = DateTimeOffset.MinValue;
                }
                catch (OperationCanceledException) { throw; }
                catch { backgroundRetryAfter = DateTimeOffset.UtcNow.AddSeconds(30); throw; }
            }, token);
        }
        /// <summary>
        /// True only when the running core has a confirmed persistent config whose key matches the
        /// key computed from the given rules, custom list and pool.
        /// </summary>
        bool SameConfiguration(RuleSet rules, string[] custom, Node[] pool)
        {
            return persistentConfig && !configurationUnconfirmed && loadedConfigurationKey ==
                CoreConfig.ConfigurationKey(CoreConfig.RoutingKey(rules), custom, pool);
        }
        /// <summary>
        /// Leaves a paused core matching the request. It keeps a core whose config is identical,
        /// reloads a running core in place otherwise, and launches a fresh one when there is no
        /// core or the reload fails.
        /// </summary>
        async Task EnsureStandby(RuleSet rules, string[] custom, Node[] pool, CancellationToken token)
        {
            // A core without its own job cannot be reloaded in place. On any config difference it
            // is stopped, and a fresh one is launched below.
            if (Running && !tunRunning && persistentConfig && UsesInheritedJob &&
                !SameConfiguration(rules, custom, pool))
            {
                log.Write("core-job", "inherited-job-config-restart");
                await StopCore();
            }
            if (Running && !tunRunning && persistentConfig)
            {
                if (SameConfiguration(rules, custom, pool)) return;
                try
                {
                    // The core is paused before reloading, so traffic is rejected while the config
                    // changes.
                    await PauseCore();
                    token.ThrowIfCancellationRequested();
                    var config = await Task.Run(() => CoreConfig.BuildPersistent(rules, custom, pool, Port, controllerPort, controllerSecret), token);
                    store.Write("runtime.json", Validation.Utf8.GetBytes(config.ToString()));
                    log.Write("proxy-standby", "reload-configuration");
                    // The reload points the core at the rewritten file path. The response is
                    // limited to 8388608 bytes, which is 8 MiB, the limit used by most controller
                    // calls here.
                    await ControlRequest("PUT", "configs?force=false", new JObject { ["path"] = store.PathFor("runtime.json") }, token, runtime.StartupTotalMilliseconds, 8388608);
                    await ConfirmPaused(token);
                    SetLoaded(pool, rules, custom); return;
                }
                catch (Exception e) { log.Write("proxy-standby-reload", e.ToString()); await StopCore(); token.ThrowIfCancellationRequested(); }
            }
            var timer = Stopwatch.StartNew();
            await StartManaged(pool.FirstOrDefault(), ConnectionMode.Automatic, rules, custom, pool, token,
                stage => log.Write("proxy-standby", new JObject { ["stage"] = stage, ["elapsed_ms"] = timer.ElapsedMilliseconds }.ToString()));
        }

        /// <summary>
        /// Records a freshly loaded or reloaded config as the paused baseline: selection REJECT,
        /// Paused true and persistent. loadedMode is not changed here.
        /// </summary>
        void SetLoaded(Node[] pool, RuleSet rules, string[] custom)
        {
            loadedPool = pool;
            loadedNodes = new HashSet<string>(pool.Select(n => n.Id)); loadedRules = rules;
            loadedLabels = pool.ToDictionary(CoreConfig.ProxyName, ProxyTrace.Node);
            loadedCustom = (string[])custom.Clone(); loadedRoutingKey = CoreConfig.RoutingKey(rules);
            loadedConfigurationKey = CoreConfig.ConfigurationKey(loadedRoutingKey, custom, pool);
            selectedProxy = "REJECT"; Paused = true; persistentConfig = true;
            backgroundRetryAfter = DateTimeOffset.MinValue;
        }
        async Task SetGroup(string group, string name, CancellationToken token)
        {
            await ControlRequest("PUT", "proxies/" + group, new JObject { ["name"] = name }, token, null, 8388608);
        }
        /// <summary>
        /// Reads the group's current member and throws IOException if it differs from the expected
        /// name.
        /// </summary>
        async Task ConfirmGroup(string group, string name, CancellationToken token)
        {
            if ((string)(await ControlRequest("GET", "proxies/" + group, null, token, null, 8388608))["now"] != name)
                throw new IOException("Core group selection mismatch: " + group);
        }
        /// <summary>
        /// Paused means global mode with GLOBAL, Quarirel and QuarirelDns all set to REJECT.
        /// </summary>
        async Task ConfirmPaused(CancellationToken token)
        {
            // The mode is checked first, then each group in turn. The first mismatch throws, which
            // callers treat as not paused.
            var response = await ControlRequest("GET", "configs", null, token, null, 8388608);
            if ((string)response["mode"] != "global") throw new IOException("Core pause mode mismatch");
            foreach (var group in new[] { "GLOBAL", "Quarirel", "QuarirelDns" })
                await ConfirmGroup(group, "REJECT", token);
        }
        /// <summary>
        /// Checks that the core is in global mode for Global and rule mode otherwise. It also
        /// checks that Quarirel selects the node, GLOBAL points to Quarirel, and QuarirelDns
        /// follows Quarirel for Global and DIRECT otherwise.
        /// </summary>
        async Task ConfirmActive(Node node, ConnectionMode mode, CancellationToken token)
        {
            var response = await ControlRequest("GET", "configs", null, token, null, 8388608);
            if ((string)response["mode"] != (mode == ConnectionMode.Global ? "global" : "rule"))
                throw new IOException("Core active mode mismatch");
            await ConfirmSelection(CoreConfig.ProxyName(node), token);
            await ConfirmGroup("GLOBAL", "Quarirel", token);
            await ConfirmGroup("QuarirelDns", mode == ConnectionMode.Global ? "Quarirel" : "DIRECT", token);
        }
        /// <summary>
        /// For Global, GLOBAL is pointed at Quarirel before the mode changes to global. For other
        /// modes it is set after the switch to rule mode. Connections are then dropped and the DNS
        /// cache flushed, so nothing keeps the old route, and the result is confirmed.
        /// </summary>
        async Task ApplyActive(Node node, ConnectionMode mode, CancellationToken token)
        {
            await SetGroup("Quarirel", CoreConfig.ProxyName(node), token);
            await SetGroup("QuarirelDns", mode == ConnectionMode.Global ? "Quarirel" : "DIRECT", token);
            if (mode == ConnectionMode.Global) await SetGroup("GLOBAL", "Quarirel", token);
            await ControlRequest("PATCH", "configs", new JObject { ["mode"] = mode == ConnectionMode.Global ? "global" : "rule" }, token, null, 8388608);
            if (mode == ConnectionMode.Automatic) await SetGroup("GLOBAL", "Quarirel", token);
            await ControlRequest("DELETE", "connections", null, token, null, 8388608);
            await ControlRequest("POST", "cache/dns/flush", null, token, null, 8388608);
            await ConfirmActive(node, mode, token);
        }
        /// <summary>
        /// Makes the persistent core carry traffic for the node and mode. It first tries an
        /// in-place switch or reload for automatic mode, otherwise it prepares a paused standby and
        /// applies the selection. The system proxy is published last, and failures are rolled back
        /// or escalated to a restart.
        /// </summary>
        async Task ActivatePersistent(Node node, ConnectionMode mode, RuleSet rules, string[] custom,
            IEnumerable<Node> nodes, CancellationToken token, Action<string> stage)
        {
            var pool = new[] { node }.Concat(nodes ?? new Node[0]).GroupBy(n => n.Id).Select(g => g.First()).ToArray();
            // The fast path applies only when the core already serves automatic mode with a
            // persistent config and proxying is on.
            if (mode == ConnectionMode.Automatic && loadedMode == ConnectionMode.Automatic && persistentConfig && ProxyEnabled)
            {
                if (SameConfiguration(rules, custom, pool))
                {
                    stage("configuration-unchanged");
                    if (selectedProxy != CoreConfig.ProxyName(node))
                        await SwitchCore(node, token);
                    stage("connected");
                    return;
                }
                // True means the reload was confirmed. False means the core was stopped and a full
                // standby start follows.
                if (await ReloadAutomatic(node, rules, custom, pool, token))
                {
                    stage("connected");
                    return;
                }
                stage("reload-unrecoverable-restart");
            }
            await EnsureStandby(rules, custom, pool, token);
            // These are captured after EnsureStandby. If it paused or restarted the core, owner is
            // null, so priorActive is false and rollback pauses instead of reselecting.
            var priorActive = owner != null && !Paused;
            var priorMode = loadedMode;
            var priorNode = loadedPool.FirstOrDefault(n => CoreConfig.ProxyName(n) == selectedProxy);
            // A second attempt happens only after the first failed, was not reconciled, could not
            // be rolled back, and the core was restarted fresh.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    stage("activate-persistent");
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        deadline.CancelAfter(runtime.SwitchMilliseconds);
                        await ApplyActive(node, mode, deadline.Token);
                    }
                }
                catch (Exception e)
                {
                    log.Write("proxy-activation", e.ToString());
                    bool preserved = false;
                    // The request may have failed after the core applied it. Confirming the
                    // desired state within ReconcileMilliseconds accepts that outcome, after
                    // dropping connections and flushing DNS.
                    if (!token.IsCancellationRequested)
                    {
                        try
                        {
                            using (var reconcile = new CancellationTokenSource(runtime.ReconcileMilliseconds))
                            {
                                await ConfirmActive(node, mode, reconcile.Token);
                                await ControlRequest("DELETE", "connections", null, reconcile.Token, null, 8388608);
                                await ControlRequest("POST", "cache/dns/flush", null, reconcile.Token, null, 8388608);
                            }
                            preserved = true;
                        }
                        catch { }
                    }
                    if (!preserved)
                    {
                        bool restored = false;
                        try
                        {
                            // The previous active node and mode are restored only if proxying was
                            // on before. Otherwise the core is paused, which counts as restored
                            // only if it really ends up running and paused.
                            if (priorActive && priorNode != null)
                            {
                                using (var rollback = new CancellationTokenSource(runtime.RollbackMilliseconds))
                                    await ApplyActive(priorNode, priorMode, rollback.Token);
                                restored = true;
                            }
                            else
                            {
                                await PauseCore();
                                restored = Running && Paused;
                            }
                        }
                        catch (Exception rollbackFailure) { log.Write("proxy-activation-rollback", rollbackFailure.ToString()); }
                        // On cancellation the core is stopped unless the rollback succeeded. The
                        // cancellation then propagates.
                        if (token.IsCancellationRequested)
                        {
                            if (!restored) await StopCore();
                            token.ThrowIfCancellationRequested();
                        }
                        // The flag tells the caller whether the original session is still usable.
                        if (restored) throw new FastSwitchFailure(priorActive, e);
                        // An unrecoverable state means a stop. The first attempt then relaunches a
                        // standby and tries once more, with nothing to roll back to; the second
                        // rethrows.
                        await StopCore();
                        if (attempt != 0) throw;
                        stage("activation-restart-fallback");
                        await EnsureStandby(rules, custom, pool, token);
                        priorActive = false;
                        continue;
                    }
                }
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Publishing the local system proxy is the final side effect,
                    // after the final routing mode and selection have been confirmed.
                    EnableSystemProxy(token);
                    // The state is recorded only after the system proxy was published.
                    loadedMode = mode; selectedProxy = CoreConfig.ProxyName(node); Paused = false;
                    stage("connected");
                    return;
                }
                catch (Exception e)
                {
                    // If publishing fails, the core is paused, which also gives up any ownership,
                    // and the error is rethrown.
                    await PauseCore(); throw;
                }
            }
        }
        public Task Pause()
        {
            return Engine(PauseCore, CancellationToken.None);
        }
        /// <summary>
        /// Keeps the core running with all traffic rejected and gives back the system proxy. When
        /// the core cannot be paused through the controller, or any step fails, it stops the core
        /// instead.
        /// </summary>
        async Task PauseCore()
        {
            if (legacyFlow || tunRunning || UsesInheritedJob || !Running || !persistentConfig) { await StopCore(); return; }
            try
            {
                using (var timeout = new CancellationTokenSource(runtime.RollbackMilliseconds))
                {
                    log.Write("proxy-pause", "begin");
                    // GLOBAL is set to REJECT before switching to global mode, so global mode
                    // rejects traffic from the moment it takes effect.
                    await SetGroup("GLOBAL", "REJECT", timeout.Token); await ControlRequest("PATCH", "configs", new JObject { ["mode"] = "global" }, timeout.Token, null, 8388608);
                    await SetGroup("Quarirel", "REJECT", timeout.Token);
                    await SetGroup("QuarirelDns", "REJECT", timeout.Token);
                    await ControlRequest("DELETE", "connections", null, timeout.Token, null, 8388608);
                    await ControlRequest("POST", "cache/dns/flush", null, timeout.Token, null, 8388608);
                    await ConfirmPaused(timeout.Token);
                // A second drop clears connections opened between the first drop and the
                // confirmation.
                await ControlRequest("DELETE", "connections", null, timeout.Token, null, 8388608);
                // The system proxy is restored only after the core is confirmed paused. On any
                // failure the catch stops the core, and StopCore also restores the proxy.
                RestoreProxy(); Paused = true; selectedProxy = "REJECT"; log.Write("proxy-pause", "paused-core-retained");
                }
            }
            catch (Exception e) { log.Write("proxy-pause-fallback", e.ToString()); await StopCore(); }
        }
        /// <summary>
        /// Created once, under a lock, on first use. It validates files by running the core in test
        /// mode through Check.
        /// </summary>
        CorePreparation Preparation
        {
            get
            {
                lock (preparationGate)
                    return preparation ?? (preparation = new CorePreparation(
                        store, log, executable,
                        (file, token) => Check(token, file)));
            }
        }

        public Task Prepare(Node node, RuleSet rules, string[] custom, IEnumerable<Node> nodes)
        {
            return PrepareStandby(node, rules, custom, nodes);
        }
        public Task ClearPreparation()
        {
            return preparation != null ? preparation.Clear(false) : Task.CompletedTask;
        }
        /// <summary>
        /// Reloads a changed configuration into an active automatic core and selects the node. On
        /// failure it reconciles, then rolls back to the previous config. It returns false only
        /// after stopping the core. Otherwise it either succeeds or throws FastSwitchFailure,
        /// marked ConfigurationUnconfirmed when only forwarding could be confirmed.
        /// </summary>
        async Task<bool> ReloadAutomatic(Node node, RuleSet rules, string[] custom, Node[] pool, CancellationToken token)
        {
            log.RegisterNodeAddresses(pool);
            var id = Guid.NewGuid().ToString("N");
            var elapsed = Stopwatch.StartNew();
            // Precondition: selectedProxy names a node in loadedPool, as it does whenever the fast
            // path in ActivatePersistent is taken. Otherwise First throws.
            var previous = loadedPool.First(n => CoreConfig.ProxyName(n) == selectedProxy);
            var oldPool = loadedPool; var oldRules = loadedRules;
            var oldCustom = loadedCustom; var oldRoutingKey = loadedRoutingKey;
            var oldConfigurationKey = loadedConfigurationKey;
            bool rulesChanged = oldRoutingKey != CoreConfig.RoutingKey(rules);
            // The DNS backup list is compared in order. A DNS change also blocks reconciliation
            // after an unacknowledged request and makes a failed rollback request fatal.
            bool dnsChanged = !oldRules.DnsBackup.SequenceEqual(rules.DnsBackup, StringComparer.Ordinal);
            // Custom entries are compared as sets after LocalRule normalization, so order and
            // duplicates do not count as changes.
            bool customChanged = !new HashSet<string>(oldCustom.Select(Validation.LocalRule)).SetEquals(custom.Select(Validation.LocalRule));
            bool poolChanged = !new HashSet<string>(oldPool.Select(n => n.Id)).SetEquals(pool.Select(n => n.Id));
            Action<string, Exception> trace = (stage, error) => log.Write("proxy-reload", new JObject {
                ["id"] = id,["stage"] = stage,["elapsed_ms"] = elapsed.ElapsedMilliseconds,["pid"] = TracePid(),
                ["port"] = Port,["from"] = ProxyTrace.Node(previous),["target"] = ProxyTrace.Node(node),
                ["old_nodes"] = oldPool.Length,["new_nodes"] = pool.Length,["rules_changed"] = rulesChanged,
                ["dns_changed"] = dnsChanged,["whitelist_changed"] = customChanged,
                ["node_pool_changed"] = poolChanged,
                ["error"] = error == null ? null : NetworkDiagnostics.Failure(error)}.ToString());
            JObject desired;
            JObject rollback;
            try
            {
                trace("build-begin", null);
                // The new config reuses the current ports and secret, so the controller stays
                // reachable across the reload.
                desired = await Task.Run(() => CoreConfig.BuildPersistent(rules, custom, pool, Port, controllerPort, controllerSecret), token);
                CoreConfig.SetActiveConfiguration(desired, node);
                // The rollback target is the last written runtime.json if one exists. Otherwise it
                // is rebuilt from the old inputs, with the previous node set active.
                var saved = store.Read("runtime.json");
                rollback = saved == null ? CoreConfig.BuildPersistent(oldRules, oldCustom, oldPool, Port, controllerPort, controllerSecret)
                    : Validation.Json(saved);
                CoreConfig.SetActiveConfiguration(rollback, previous);
                trace("build-completed", null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                trace("build-failed-original-retained", e);
                // A build failure has changed nothing in the core, so the original session is
                // reported usable.
                throw new FastSwitchFailure(true, e);
            }
            bool reloadAcknowledged = false;
            Exception failure;
            try
            {
                trace("request-begin", null);
                await ControlRequest("PUT", "configs?force=false", new JObject {
                    ["payload"] = desired.ToString(Newtonsoft.Json.Formatting.None) },
                    token, runtime.ReloadMilliseconds, 8388608);
                reloadAcknowledged = true;
                trace("request-completed", null);
                using (var confirm = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    confirm.CancelAfter(runtime.ReconcileMilliseconds);
                    // Right after the request only the group membership is checked. The
                    // post-failure path below also verifies the rule list.
                    await ConfirmReloadDefinition(desired, pool, confirm.Token, false);
                    await ApplyReloadSelection(node, confirm.Token);
                }
                CommitAutomaticReload(desired, node, pool, rules, custom);
                trace("confirmed", null);
                // Connections through the node that was replaced are closed once the new state is
                // committed.
                await CloseRemovedSelection(previous, node, trace);
                return true;
            }
            catch (Exception e)
            {
                failure = e;
                trace(token.IsCancellationRequested ? "cancelled-reconcile" :
                    "request-failed-reconcile", e);
            }
            // Reconciliation is skipped when the DNS settings changed and the reload was never
            // acknowledged. In that case the request's effect on the core is uncertain.
            if (!token.IsCancellationRequested &&
                (!dnsChanged || reloadAcknowledged))
            {
                try
                {
                    using (var confirm = new CancellationTokenSource(runtime.ReconcileMilliseconds))
                    {
                        await ConfirmReloadDefinition(desired, pool, confirm.Token, true);
                        await ApplyReloadSelection(node, confirm.Token);
                    }
                    CommitAutomaticReload(desired, node, pool, rules, custom);
                    trace("confirmed-after-request-failure", null);
                    await CloseRemovedSelection(previous, node, trace);
                    return true;
                }
                catch (Exception e) { trace("desired-unconfirmed", e); }
            }
            try
            {
                trace("rollback-begin", null);
                try
                {
                    // The rollback request runs without the caller's token. If it fails and the
                    // DNS settings are unchanged, the confirmation still decides. If the DNS
                    // settings changed, the failure goes straight to the outer catch.
                    await ControlRequest("PUT", "configs?force=false",
                        new JObject { ["payload"] = rollback.ToString(Newtonsoft.Json.Formatting.None) },
                        CancellationToken.None, runtime.RollbackMilliseconds, 8388608);
                }
                catch (Exception e) when (!dnsChanged)
                {
                    trace("rollback-request-failed-reconcile", e);
                }
                using (var confirm = new CancellationTokenSource(runtime.ReconcileMilliseconds))
                {
                    await ConfirmReloadDefinition(rollback, oldPool, confirm.Token);
                    await ApplyReloadSelection(previous, confirm.Token);
                }
                CommitAutomaticReload(rollback, previous, oldPool, oldRules, oldCustom);
                // The keys are reassigned from the saved values after the commit has recomputed
                // them.
                loadedRoutingKey = oldRoutingKey;
                loadedConfigurationKey = oldConfigurationKey;
                trace("rollback-confirmed-original-retained", null);
            }
            catch (Exception rollbackFailure)
            {
                token.ThrowIfCancellationRequested();
                // Up to two forwarding probes are made while the core runs and the system proxy is
                // intact. The first probe that forwards marks the config unconfirmed and throws.
                // If none forwards, the core is stopped and false is returned.
                for (int attempt = 1; attempt <= 2 && Running && ProxyIntact(); attempt++)
                {
                    bool forwarding = runtime.CheckForwarding != null
                        ? await runtime.CheckForwarding(Port, token)
                        : await CoreForwardingCheck.Probe(Port, token, result => {
                            result["attempt"] = attempt;
                            log.Write("proxy-forwarding-probe", result.ToString(Newtonsoft.Json.Formatting.None));
                        });
                    if (!forwarding) { trace("forwarding-probe-failed-" + attempt, null); continue; }
                    configurationUnconfirmed = true;
                    trace("forwarding-confirmed-configuration-unconfirmed", rollbackFailure);
                    throw new FastSwitchFailure(true, failure) { ConfigurationUnconfirmed = true };
                }
                trace("rollback-unconfirmed-restart", rollbackFailure);
                await StopCore();
                token.ThrowIfCancellationRequested();
                return false;
            }
            // The rollback was confirmed, so the original session is intact and the first failure
            // is reported.
            token.ThrowIfCancellationRequested();
            throw new FastSwitchFailure(true, failure);
        }
        /// <summary>
        /// Throws IOException unless the core reports the expected group members, checked as a set,
        /// and, when verifyRules is set, the same number of enabled rules in the same order as the
        /// config.
        /// </summary>
        async Task ConfirmReloadDefinition(JObject config, Node[] pool, CancellationToken token,
            bool verifyRules = true)
        {
            var proxy = await ControlRequest("GET", "proxies/Quarirel", null, token, null, 8388608);
            // The Quarirel group must list exactly REJECT plus one proxy per pool node, with no
            // extras and nothing missing.
            var desired = new HashSet<string>(new[] { "REJECT" }.Concat(pool.Select(CoreConfig.ProxyName)), StringComparer.Ordinal);
            var all = proxy["all"] as JArray;
            if (all == null || !desired.SetEquals(all.Values<string>()))
                throw new IOException("Core configuration reload did not match the requested rules and node pool");
            if (!verifyRules) return;
            // The rule list can be large, so this read allows 134217728 bytes, which is 128 MiB.
            var active = await ControlRequest("GET", "rules", null, token, null, 134217728);
            var rules = active["rules"] as JArray;
            var expected = ((JArray)config["rules"]).Values<string>().Select(ReloadRuleIdentity).ToArray();
            // Any rule with extra.disabled set to true fails the check, even if type, payload and
            // proxy all match.
            if (rules == null || rules.Count != expected.Length ||
                !rules.OfType<JObject>().All(r => ((bool?)r["extra"]?["disabled"]) != true) ||
                !rules.OfType<JObject>().Select(r => (string)r["type"] + "|" + (string)r["payload"] + "|" + (string)r["proxy"]).SequenceEqual(expected))
                throw new IOException("Core configuration reload did not match the requested rules and node pool");
        }

        /// <summary>
        /// Converts a configuration rule into the API's type|payload|proxy form. For example,
        /// "DOMAIN-SUFFIX,example.com,Quarirel" becomes "DomainSuffix|example.com|Quarirel" and
        /// "MATCH,Quarirel" becomes "Match||Quarirel". An unsupported type fails confirmation.
        /// </summary>
        static string ReloadRuleIdentity(string rule)
        {
            var parts = rule.Split(',');
            switch (parts[0])
            {
                case "DOMAIN-SUFFIX": return "DomainSuffix|" + parts[1] + "|" + parts[2];
                case "IP-CIDR":
                // Both IP-CIDR and IP-CIDR6 map to IPCIDR, and the address goes through
                // Validation.LocalRule before comparison.
                case "IP-CIDR6": return "IPCIDR|" + Validation.LocalRule(parts[1]) + "|" + parts[2];
                case "MATCH": return "Match||" + parts[1];
                default: throw new IOException("Unsupported core rule in reload confirmation");
            }
        }
        /// <summary>
        /// Applies the automatic-mode layout for the node and checks it with ConfirmActive. Unlike
        /// ApplyActive, it does not drop existing connections.
        /// </summary>
        async Task ApplyReloadSelection(Node node, CancellationToken token)
        {
            await SetGroup("Quarirel", CoreConfig.ProxyName(node), token);
            await SetGroup("GLOBAL", "Quarirel", token);
            await SetGroup("QuarirelDns", "DIRECT", token);
            await ControlRequest("PATCH", "configs", new JObject { ["mode"] = "rule" }, token, null, 8388608);
            await ControlRequest("POST", "cache/dns/flush", null, token, null, 8388608);
            await ConfirmActive(node, ConnectionMode.Automatic, token);
        }
        /// <summary>
        /// The in-memory state is committed first. A failure to save the config file is only
        /// logged, because the core already runs it.
        /// </summary>
        void CommitAutomaticReload(JObject config, Node node, Node[] pool, RuleSet rules, string[] custom)
        {
            SetLoaded(pool, rules, custom);
            configurationUnconfirmed = false;
            selectedProxy = CoreConfig.ProxyName(node); loadedMode = ConnectionMode.Automatic; Paused = false;
            try { store.Write("runtime.json", Validation.Utf8.GetBytes(config.ToString(Newtonsoft.Json.Formatting.None))); } catch (Exception e) { log.Write("proxy-reload-save", NetworkDiagnostics.Failure(e).ToString()); }
        }
        /// <summary>
        /// Does nothing when the node did not change. Closing old connections gets
        /// ReconcileMilliseconds, and its failure is only traced.
        /// </summary>
        async Task CloseRemovedSelection(Node previous, Node current, Action<string, Exception> trace)
        {
            if (previous.Id == current.Id) return;
            try
            {
                using (var timeout = new CancellationTokenSource(runtime.ReconcileMilliseconds))
                    await CloseProxyConnections(CoreConfig.ProxyName(previous), timeout.Token);
            }
            catch (Exception e) { trace("previous-node-cleanup-failed", e); }
        }
        /// <summary>
        /// Returns true when Switch can change the node without a restart, and logs the reason when
        /// it cannot. The first matching reason wins, so a paused core reports core-unavailable
        /// even if the node is also missing from the pool.
        /// </summary>
        public bool CanSwitch(Node node, ConnectionMode mode, RuleSet rules, string[] custom)
        {
            if (!legacyFlow && mode == ConnectionMode.Tun)
            {
                string reason = node == null ? "missing-node" : !tunRunning ? "tun-not-active" :
                    !TunHostClient.Running ? "helper-unavailable" : loadedNodes == null ? "node-pool-unavailable" :
                    !loadedNodes.Contains(node.Id) ? "target-not-loaded" : null;
                log.Write("tun-switch-path", new JObject {
                    ["stage"] = reason == null ? "api-switch" : "start-required",["reason"] = reason,
                    ["target"] = ProxyTrace.Node(node),["selected_id"] = selectedProxy,["tun_active"] = tunRunning,
                    ["helper_running"] = TunHostClient.Running,["loaded_node_count"] = loadedNodes == null ? 0 : loadedNodes.Count,
                    ["port"] = Port}.ToString());
                return reason == null;
            }
            // Any TUN involvement outside the branch above, or legacy flow, always needs a full
            // start. So does a change of mode, rules or normalized custom entries.
            string why = legacyFlow ? "legacy-restart" : node == null ? "missing-node" : mode == ConnectionMode.Tun || tunRunning ? "tun-mode"
                : !Running || Paused || control == null || loadedNodes == null || configurationUnconfirmed ? "core-unavailable"
                : !loadedNodes.Contains(node.Id) ? "node-not-loaded"
                : loadedMode != mode ? "mode-changed"
                : loadedRoutingKey != CoreConfig.RoutingKey(rules) ? "rules-changed"
                : !new HashSet<string>(loadedCustom.Select(Validation.LocalRule)).SetEquals(custom.Select(Validation.LocalRule)) ? "custom-domains-changed"
                : null;
            if (why != null) log.Write("proxy-switch-path", new JObject { ["reason"] = why,["target"] = ProxyTrace.Node(node),["mode"] = mode.ToString() }.ToString());
            return why == null;
        }
        /// <summary>
        /// The client bypasses any system proxy, including the one this class publishes. It does
        /// not follow redirects. Its own timeout is infinite, because ControlRequest sets a
        /// deadline on each request through the token.
        /// </summary>
        void CreateController(int apiPort, string secret)
        {
            control = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            { BaseAddress = new Uri("http://127.0.0.1:" + apiPort + "/"), Timeout = Timeout.InfiniteTimeSpan };
            control.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        }
        /// <summary>
        /// Resets every field that describes a loaded managed core, so CanSwitch and SwitchCore
        /// report it unavailable until the next SetLoaded.
        /// </summary>
        void ClearSwitchState()
        {
            if (control != null) control.Dispose(); control = null; loadedNodes = null; loadedRules = null;
            loadedCustom = null; selectedProxy = null; loadedLabels = null; persistentConfig = false;
            loadedPool = new Node[0]; loadedRoutingKey = null; loadedConfigurationKey = null; Paused = true;
            configurationUnconfirmed = false; controllerSecret = null; controllerPort = 0;
        }
        /// <summary>
        /// Sends one controller request with a per-request deadline. A non-success status throws
        /// IOException, and 204 returns an empty object. Any other body is streamed in 8 KiB chunks
        /// up to responseLimit and parsed as JSON.
        /// </summary>
        internal async Task<JObject> ControlRequest(string method, string path, JObject body, CancellationToken token, int? requestTimeout = null, int responseLimit = 8388608)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var request = new HttpRequestMessage(new HttpMethod(method), path))
            {
                timeout.CancelAfter(requestTimeout ?? runtime.RequestMilliseconds);
                if (body != null) request.Content = new StringContent(body.ToString(), Validation.Utf8, "application/json");
                using (var response = await control.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new IOException("Core API " + method + " " + path.Split('/')[0] + " HTTP " + (int)response.StatusCode);
                    if (response.StatusCode == HttpStatusCode.NoContent) return new JObject();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var registration = timeout.Token.Register(delegate {
                        try { stream.Dispose(); } catch { }
                    }))
                    using (var memory = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        for (int read; (read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) != 0;)
                        {
                            // The limit is checked before each chunk is buffered. With an
                            // 8388608-byte limit, 8386560 buffered bytes plus an 8192-byte read
                            // make 8394752, which throws.
                            if (memory.Length + read > responseLimit) throw new IOException("Core API response exceeds limit");
                            memory.Write(buffer, 0, read);
                        }
                        return Validation.Json(memory.ToArray());
                    }
                }
            }
        }
        async Task ConfirmSelection(string name, CancellationToken token)
        {
            var proxy = await ControlRequest("GET", "proxies/Quarirel", null, token, null, 8388608);
            if ((string)proxy["now"] != name) throw new IOException("Core did not confirm the requested selection");
        }
        /// <summary>
        /// Finds every connection whose chain includes the named proxy and deletes them, at most
        /// eight at a time. It returns how many distinct ids it targeted.
        /// </summary>
        async Task<int> CloseProxyConnections(string name, CancellationToken token)
        {
            var connections = await ControlRequest("GET", "connections", null, token, null, 8388608);
            var ids = (connections["connections"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(c => { var chains = c["chains"] as JArray; return chains != null && chains.Values<string>().Contains(name); })
                .Select(c => (string)c["id"]).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToArray();
            using (var gate = new SemaphoreSlim(8))
                await Task.WhenAll(ids.Select(async delegate (string id) {
                    await gate.WaitAsync(token);
                    try { await ControlRequest("DELETE", "connections/" + Uri.EscapeDataString(id), null, token, null, 8388608); } finally { gate.Release(); }
                }));
            return ids.Length;
        }
        public Task Switch(Node node, CancellationToken token)
        {
            return Engine(() => SwitchCore(node, token), token);
        }
        /// <summary>
        /// Changes the selected node on an active core without a restart. It confirms the old
        /// selection, selects the target, confirms it and closes the old node's connections. An
        /// ambiguous failure is resolved by querying the core. Otherwise it rolls back, or stops
        /// the core if rollback fails, and throws FastSwitchFailure saying whether the original
        /// session still works.
        /// </summary>
        async Task SwitchCore(Node node, CancellationToken token)
        {
            if (tunRunning) { await SwitchTun(node, token); return; }
            var previous = selectedProxy; var target = CoreConfig.ProxyName(node); var operation = Guid.NewGuid().ToString("N");
            // A switch needs a controller, a loaded pool containing the node, and a known current
            // selection. Otherwise it fails without touching the core.
            if (control == null || loadedNodes == null || !loadedNodes.Contains(node.Id) || string.IsNullOrEmpty(previous))
                throw new FastSwitchFailure(Running, new InvalidOperationException("Node is not loaded in the running core"));
            var timer = Stopwatch.StartNew(); JObject previousLabel; loadedLabels.TryGetValue(previous, out previousLabel);
            Action<string, int?> trace = (stage, count) => log.Write("proxy-switch", new JObject {["id"]=operation,["stage"]=stage,
                ["from"]=previous,["to"]=target,["from_node"]=previousLabel,["to_node"]=ProxyTrace.Node(node),
                ["mode"]=loadedMode.ToString(),["pid"]=TracePid(),["port"]=Port,["elapsed_ms"]=timer.ElapsedMilliseconds,
                ["closed_connections"]=count == null ? null : (JToken)count}.ToString());
            trace("begin", null);
            try
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    deadline.CancelAfter(runtime.SwitchMilliseconds);
                    // Confirming the current selection first ensures the switch starts from the
                    // state these fields describe.
                    await ConfirmSelection(previous, deadline.Token);
                    trace("select-request", null);
                    await ControlRequest("PUT", "proxies/Quarirel", new JObject { ["name"] = target }, deadline.Token, null, 8388608);
                    await ConfirmSelection(target, deadline.Token);
                    trace("selection-confirmed", null);
                    var closed = await CloseProxyConnections(previous, deadline.Token);
                    trace("old-connections-closed", closed);
                    deadline.Token.ThrowIfCancellationRequested();
                    selectedProxy = target;
                    trace("completed", closed);
                    return;
                }
            }
            catch (Exception ex)
            {
                log.Write("proxy-switch-error", "id=" + operation + "\n" + ex);
                // A timeout or HTTP error does not show whether the core applied the change. The
                // actual selection is queried before deciding to roll back.
                if (!token.IsCancellationRequested && (ex is OperationCanceledException || ex is HttpRequestException))
                {
                    try
                    {
                        trace("timeout-query", null);
                        using (var reconcile = new CancellationTokenSource(runtime.ReconcileMilliseconds))
                        {
                            var querySource = CancellationTokenSource.CreateLinkedTokenSource(reconcile.Token);
                            JObject query;
                            try { query = await ControlRequest("GET", "proxies/Quarirel", null, querySource.Token, null, 8388608); }
                            finally { querySource.Dispose(); }
                            if ((string)query["now"] == target)
                            {
                                trace("timeout-target-confirmed", null);
                                var closingSource = CancellationTokenSource.CreateLinkedTokenSource(reconcile.Token);
                                int closed;
                                try { closed = await CloseProxyConnections(previous, closingSource.Token); }
                                finally { closingSource.Dispose(); }
                                await ConfirmSelection(target, reconcile.Token);
                                token.ThrowIfCancellationRequested();
                                selectedProxy = target;
                                trace("completed-after-query", closed);
                                return;
                            }
                            trace((string)query["now"] == previous ? "timeout-original-confirmed" : "timeout-unknown-selection", null);
                        }
                    }
                    catch (Exception queryError) { log.Write("proxy-switch-query", "id=" + operation + "\n" + queryError); }
                }
                // The rollback reselects the previous node and closes any connections already
                // opened through the target.
                bool restored = false;
                try
                {
                    trace("rollback-request", null);
                    using (var cleanup = new CancellationTokenSource(runtime.RollbackMilliseconds))
                    {
                        await ControlRequest("PUT", "proxies/Quarirel", new JObject { ["name"] = previous }, cleanup.Token, null, 8388608);
                        await ConfirmSelection(previous, cleanup.Token);
                        await CloseProxyConnections(target, cleanup.Token);
                        restored = true;
                        trace("rollback-confirmed", null);
                    }
                }
                catch (Exception rollbackFailure)
                {
                    log.Write("proxy-switch-rollback", "id=" + operation + "\n" + rollbackFailure);
                }
                if (!restored)
                {
                    trace("rollback-failed-stop", null);
                    try { await StopCore(); } catch (Exception cleanupFailure) { log.Write("proxy-switch-stop", cleanupFailure.ToString()); }
                }
                // A successful rollback still reports the caller's cancellation as cancellation,
                // not as a switch failure.
                if (restored && token.IsCancellationRequested) throw new OperationCanceledException(token);
                throw new FastSwitchFailure(restored, ex);
            }
        }
        /// <summary>
        /// Asks the TUN helper to switch nodes and checks that it reports the target. An unclear
        /// failure is resolved by querying status, then by asking the helper to switch back. If
        /// both fail, the caller gets a failure saying a restart is required.
        /// </summary>
        async Task SwitchTun(Node node, CancellationToken token)
        {
            var previous = selectedProxy;
            var timer = Stopwatch.StartNew();
            var id = Guid.NewGuid().ToString("N");
            Action<string> trace = stage => log.Write("tun-switch-client", new JObject {
                ["id"]=id,["stage"]=stage,["elapsed_ms"]=timer.ElapsedMilliseconds,
                ["from_id"]=previous,["to"]=ProxyTrace.Node(node),
                ["helper_running"]=TunHostClient.Running,["port"]=Port}.ToString());
            trace("begin");
            try
            {
                var result = await TunHostClient.Call(new JObject { ["action"] = "switch", ["operation"] = id, ["node"] = node.Id }, token);
                if ((string)result["node"] != node.Id) throw new InvalidOperationException("TUN switch target mismatch");
                Port = (int)result["port"]; selectedProxy = node.Id;
                trace("completed");
            }
            catch (FastSwitchFailure helperFailure)
            {
                trace(helperFailure.OriginalUsable ? "helper-rollback-retained-original" : "helper-requires-restart");
                throw;
            }
            catch (Exception failure)
            {
                log.Write("tun-switch-client-error", "id=" + id + "\n" + failure);
                try
                {
                    if (!token.IsCancellationRequested)
                    {
                        var status = await TunHostClient.Call(new JObject { ["action"] = "status" }, CancellationToken.None);
                        if (((bool?)status["running"]).GetValueOrDefault() && (string)status["node"] == node.Id)
                        {
                            Port = (int)status["port"]; selectedProxy = node.Id;
                            trace("completed-after-query"); return;
                        }
                    }
                    // The rollback runs without the caller's token, so it still completes when the
                    // caller has cancelled.
                    var rollback = await TunHostClient.Call(new JObject { ["action"] = "switch", ["operation"] = id, ["reason"]="client-rollback", ["node"] = previous }, CancellationToken.None);
                    if ((string)rollback["node"] == previous)
                    {
                        Port = (int)rollback["port"]; selectedProxy = previous;
                        trace("rollback-confirmed");
                        if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                        throw new FastSwitchFailure(true, failure);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (FastSwitchFailure switchFailure) when (switchFailure.OriginalUsable) { throw; }
                catch (Exception queryFailure) { log.Write("tun-switch-client-query", queryFailure.ToString()); }
                trace("restart-required");
                throw new FastSwitchFailure(false, failure);
            }
        }
    }
}
