/*
 * Ties sign-in, the server list and the proxy core together, and keeps the state the windows read.
 * Update signs in through Api, keeps the new Session and node list in memory, saves them through
 * DataStore, and may then connect. Connect, Select, Disconnect and LocalHealth each call
 * NewOperation, which cancels whatever operation came before. Begin and End wrap the work: they
 * count the work still running in busy, set Status and raise Changed. Preferences are saved to
 * preferences.json, and announcement marks go to announcements.json under each catalog source;
 * failures are logged and mostly shown through Notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>
    /// What the client remembers between runs besides the account: the whitelist, the mode the
    /// user asked for (null after "stop proxy") and the chosen server.
    /// </summary>
    public sealed class Preferences
    {
        /// <summary>
        /// Passed as the custom list to the core's Prepare, StartPool and CanSwitch calls.
        /// </summary>
        public string[] LocalDomains = new string[0];
        /// <summary>
        /// Set by Remember when a connect is asked for, and cleared by Disconnect, so a null here
        /// keeps ConnectOnStartup and Update from connecting on their own.
        /// </summary>
        public ConnectionMode? Mode;
        /// <summary>
        /// Holds a Node.Id, matched against the loaded nodes in the constructor and in Update.
        /// </summary>
        public string Node;
    }

    /// <summary>
    /// Joins the account (Api, Catalog, DataStore) and the connection (Core) and holds the state
    /// the windows read. Failures are reported through Notice, never thrown to the windows.
    /// </summary>
    public sealed class Controller
    {
        const string PreferencesFile = "preferences.json", AnnouncementsFile = "announcements.json";
        /// <summary>
        /// Recovery tries this often before it gives up; loopback is waited for this long before
        /// the repair tool is offered.
        /// </summary>
        const int RecoveryAttempts = 3;
        /// <summary>
        /// WaitForLoopback checks every 5 seconds, so this allows about twelve checks before retry
        /// and repair are offered.
        /// </summary>
        static readonly TimeSpan LoopbackWait = TimeSpan.FromSeconds(60);
        readonly Api api; readonly Core core; readonly EncryptedLog log; readonly ITransport transport;
        /// <summary>
        /// Cancelled only by Shutdown; each operation source is linked to it, so shutting down
        /// cancels those operations too.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Replaced by NewOperation, which cancels the source it replaces; a newer connect, switch,
        /// disconnect or recovery therefore cancels an older one.
        /// </summary>
        CancellationTokenSource operation = new CancellationTokenSource();
        /// <summary>
        /// Counts the Begin/End pairs still open, which can overlap (Forget's Disconnect runs
        /// inside Update), so it is only changed through Interlocked and read through Volatile.
        /// </summary>
        int busy;
        public DataStore Store { get; private set; }
        public Catalog Catalog { get; private set; }
        public StartupRegistration Startup { get; private set; }
        public Preferences Preferences { get; private set; }
        public Session Session { get; private set; }
        public List<Node> Nodes { get; private set; }
        public Node Selected { get; private set; }
        public Node Active { get; private set; }
        public bool Connected { get; private set; }
        public ConnectionMode Mode { get; private set; }
        public ConnectionMode? RequestedMode { get { return Preferences.Mode; } }
        public bool ModeRequested { get { return Preferences.Mode != null; } }
        public string Status { get; private set; } = "未连接";
        public bool Busy { get { return Volatile.Read(ref busy) > 0; } }
        public bool Recovering { get; private set; }
        public bool WaitingForLoopback { get; private set; }
        public bool CanRetryLoopback { get; private set; }
        public bool CanOfferLoopbackRepair { get; private set; }
        /// <summary>
        /// Set by the windows; while it is true, ModeAllowed refuses Tun.
        /// </summary>
        public bool RenewalOpen { get; set; }
        /// <summary>
        /// False only after a sign-in succeeded but its account could not be saved.
        /// </summary>
        public bool LastAccountSaved { get; private set; } = true;
        /// <summary>
        /// The device code of the last failed Update, from ClientFailure.DeviceCode; cleared by a
        /// successful Update and by Logout.
        /// </summary>
        public string DeviceErrorCode { get; private set; }
        public string DeviceSuffix { get { return api.DeviceSuffix; } }
        public string DeviceManagementUrl { get { return ExternalBrowser.Website(Catalog.Domains.Website) + "user/devices"; } }
        public event Action Changed, LoginCommitted, LoopbackRepairSuggested;
        public event Action<string> Notice;

        /// <summary>
        /// The node list is read only when a saved session exists, so a signed-out client starts
        /// with no servers. A failed legacy startup upgrade is logged by exception type only.
        /// </summary>
        public Controller(DataStore store, EncryptedLog log, ITransport transport, Core core)
        {
            Store = store; this.log = log; this.transport = transport; this.core = core;
            api = new Api(transport, log);
            Catalog = new Catalog(store, transport, log);
            Startup = new StartupRegistration(Application.ExecutablePath);
            try { Startup.UpgradeLegacyCommand(); } catch (Exception ex) { log.Write("startup-registration", ex.GetType().Name); }
            Preferences = ReadJson<Preferences>(PreferencesFile) ?? new Preferences();
            Session = store.LoadSession();
            Nodes = (Session == null ? null : store.LoadSecret<List<Node>>("nodes.bin")) ?? new List<Node>();
            // Prefers the remembered server; if it is gone, the first node is taken, and Selected
            // stays null only when the list is empty.
            Selected = Nodes.FirstOrDefault(n => n.Id == Preferences.Node) ?? Nodes.FirstOrDefault();
            Mode = Preferences.Mode ?? ConnectionMode.Automatic;
        }

        public bool ModeAllowed(ConnectionMode mode)
        {
            // Only Tun is restricted: it needs product support and no open renewal.
            return mode != ConnectionMode.Tun || (Product.SupportsTun && !RenewalOpen);
        }

        /// <summary>
        /// Signs in and fetches the servers. startup and scheduled runs stay quiet on success;
        /// a manual update of the signed-in account says "节点更新成功".
        /// </summary>
        public async Task Update(string email, string password, bool startup = false, bool scheduled = false)
        {
            var previous = Session;
            // True when this update is for the account already signed in, compared without regard
            // to case and after trimming; it decides whether a failure may revoke the saved
            // account and which event ends a success.
            var signedIn = previous != null && string.Equals(previous.Email, email.Trim(), StringComparison.OrdinalIgnoreCase);
            Begin(previous == null ? "正在登录…" : "正在更新线路…");
            try
            {
                var session = await api.Login(Catalog.Domains, email, password, lifetime.Token, signedIn);
                List<Node> nodes;
                // An expired plan still keeps the session, marked NoPlan, with an empty server
                // list.
                try { nodes = await api.Nodes(session, new HashSet<string>(), lifetime.Token); }
                catch (SubscriptionExpiredException) { session.NoPlan = true; nodes = new List<Node>(); }
                DeviceErrorCode = null;
                Session = session; Nodes = nodes;
                // Keeps the current server if it is still listed, then the remembered one, then
                // the first. For example, if servers A and B return and B was selected, B stays;
                // if B vanished, Preferences.Node or A is used.
                Selected = nodes.FirstOrDefault(n => n.Id == Selected?.Id) ?? nodes.FirstOrDefault(n => n.Id == Preferences.Node) ?? nodes.FirstOrDefault();
                // A failed save does not undo the in-memory sign-in; it only suppresses
                // LoginCommitted, which fires for a new account once it is saved.
                try { Store.SaveSession(session); Store.SaveSecret("nodes.bin", nodes); LastAccountSaved = true; }
                catch (Exception ex) { LastAccountSaved = false; log.Write("account-save", ex.ToString()); }
                if (!signedIn && LastAccountSaved) LoginCommitted?.Invoke();
                else if (signedIn && !startup && !scheduled) Notice?.Invoke("节点更新成功");
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                var failure = ex as ClientFailure;
                log.Write("account-update", ex.ToString());
                DeviceErrorCode = failure?.DeviceCode;
                // A rejected saved account is forgotten, and so is its connection.
                if (failure != null && failure.RevokeSavedAccount && signedIn) await Forget();
                Notice?.Invoke(failure != null ? failure.Message : "操作失败，请稍后重试");
                return;
            }
            finally { End(); }
            // A plan that ran out stops the proxy; a fresh sign-in or a vanished server connects
            // again in the mode the user asked for.
            if (Session.NoPlan) { if (Connected || core.Running) await Disconnect("plan-expired"); }
            else if (ModeRequested && Selected != null && (!signedIn && !Connected || Connected && !Nodes.Any(n => n.Id == Active?.Id)))
                await Connect(RequestedMode.Value);
        }

        public async Task Logout()
        {
            await Forget();
            DeviceErrorCode = null; Raise();
        }

        async Task Forget()
        {
            // The proxy is stopped before the account is revoked; a failed revoke is only logged,
            // and the in-memory account is cleared anyway.
            if (Connected || core.Running) await Disconnect("sign-out");
            try { Store.Revoke(); } catch (Exception ex) { log.Write("account-revoke", ex.ToString()); }
            Session = null; Nodes = new List<Node>(); Selected = Active = null;
            await core.ClearPreparation();
        }

        /// <summary>
        /// The device code is the installation id's last four hex digits.
        /// </summary>
        public async Task<string> ReadDeviceSuffixAsync()
        {
            // Create returns the stored protected id, or makes a new one; decrypted, it is 32 hex
            // digits, so the last four are taken.
            var id = DeviceCipher.Decrypt((string)(await new DeviceRegistration().Create())["installation_id"]);
            return id.Substring(id.Length - 4);
        }

        /// <summary>
        /// The announcement of the signed-in account, with the origin its links resolve against.
        /// unread returns it only while it has not been shown or read for this source.
        /// </summary>
        public JObject Announcement(bool unread)
        {
            // Read from the cached login reply; an announcement with blank content counts as none.
            var announcement = Session?.Login["announcement"] as JObject;
            if (announcement == null || string.IsNullOrWhiteSpace((string)announcement["content"])) return null;
            // A copy, so adding origin does not change Session.Login.
            var result = (JObject)announcement.DeepClone(); result["origin"] = Session.Origin;
            if (!unread) return result;
            // Marks are kept for each catalog source. The key hashes the date and the content, so
            // an edited announcement counts as unread again.
            var marks = ReadJson<JObject>(AnnouncementsFile)?[Catalog.Source] as JObject;
            var key = AnnouncementKey(result);
            return marks != null && ((string)marks["shown"] == key || (string)marks["read"] == key) ? null : result;
        }

        public void MarkAnnouncementShown(JObject announcement, string source)
        {
            // Failures are only logged here, while MarkAnnouncement lets a write failure reach its
            // caller.
            try { Mark(announcement, source, "shown"); } catch (Exception ex) { log.Write("announcement-shown", ex.ToString()); }
        }

        public void MarkAnnouncement(JObject announcement, string source) { Mark(announcement, source, "read"); }

        void Mark(JObject announcement, string source, string kind)
        {
            // Read, change, write: other sources and the other mark kind are kept.
            var marks = ReadJson<JObject>(AnnouncementsFile) ?? new JObject();
            var entry = marks[source] as JObject ?? new JObject(); entry[kind] = AnnouncementKey(announcement); marks[source] = entry;
            Store.Write(AnnouncementsFile, Validation.Utf8.GetBytes(marks.ToString(Formatting.None)));
        }

        static string AnnouncementKey(JObject announcement) { return Validation.Hash((string)announcement["date"] + "\n" + (string)announcement["content"]); }

        public void SavePreferences()
        {
            Store.Write(PreferencesFile, Validation.Utf8.GetBytes(JsonConvert.SerializeObject(Preferences)));
        }

        public Task ConnectOnStartup()
        {
            // Connects only with a session that has a plan, a requested and allowed mode, and a
            // selected server.
            return Session != null && !Session.NoPlan && ModeRequested && Selected != null && ModeAllowed(RequestedMode.Value) ? Connect(RequestedMode.Value) : Task.CompletedTask;
        }

        /// <summary>
        /// Starts a paused core in the background so the first connect is fast.
        /// </summary>
        public void PrepareConnection()
        {
            if (Session == null || Session.NoPlan || Selected == null || Connected) return;
            // Not awaited; only a fault is logged.
            core.Prepare(Selected, Catalog.Rules, Preferences.LocalDomains, Nodes).ContinueWith(t => log.Write("proxy-prepare", t.Exception.GetBaseException().ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        public async Task Connect(ConnectionMode mode)
        {
            if (Session == null || Session.NoPlan || Selected == null || !ModeAllowed(mode)) return;
            // The mode is remembered before connecting, so it is kept even if this attempt fails.
            Remember(mode, Selected);
            var token = NewOperation();
            Begin("正在连接…");
            try { await Start(Selected, mode, token); }
            catch (OperationCanceledException) { }
            catch (FastSwitchFailure ex) when (ex.OriginalUsable && Connected)
            {
                // The core went back to the session it had (mode change, whitelist reload), which
                // still carries traffic: the connection stays as it was.
                log.Write("proxy-connect", ex.ToString());
                if (ex.ConfigurationUnconfirmed) Status = "代理可用，配置待确认";
                Notice?.Invoke("当前线路连接失败，请尝试切换其他线路，或稍后重新连接。");
            }
            catch (Exception ex) { Failed(ex, "proxy-connect"); }
            finally { End(); }
        }

        public Task ChangeMode(ConnectionMode mode)
        {
            // Does nothing when already connected in that mode.
            return Connected && Mode == mode ? Task.CompletedTask : Connect(mode);
        }

        /// <summary>
        /// While connected the core switches in place when it can; otherwise it restarts.
        /// </summary>
        public async Task Select(Node node)
        {
            Selected = node; Preferences.Node = node.Id; TrySavePreferences(); Raise();
            // When not connected, the new choice only warms up a paused core.
            if (!Connected) { PrepareConnection(); return; }
            // A change the core cannot make in place becomes a full Connect in the current mode.
            if (!core.CanSwitch(node, Mode, Catalog.Rules, Preferences.LocalDomains)) { await Connect(Mode); return; }
            var token = NewOperation(); var restart = false;
            Begin("正在切换线路…");
            try { await core.Switch(node, token); Active = node; Status = "已连接"; }
            catch (FastSwitchFailure ex) when (ex.OriginalUsable)
            {
                // The old server still carries traffic; an unconfirmed rollback is said so.
                log.Write("proxy-switch", ex.ToString());
                Status = ex.ConfigurationUnconfirmed ? "代理可用，配置待确认" : "已连接";
                Notice?.Invoke("当前线路连接失败，请尝试切换其他线路，或稍后重新连接。");
            }
            catch (FastSwitchFailure ex) { log.Write("proxy-switch", ex.ToString()); restart = true; }
            catch (OperationCanceledException) { }
            finally { End(); }
            // Runs after End, so the busy count has dropped before Connect begins.
            if (restart) await Connect(Mode);
        }

        public Task Disconnect() { return Disconnect("user"); }

        public async Task Disconnect(string reason)
        {
            // Cancels a running connect or recovery first; the core's own gate orders the pause.
            NewOperation();
            // Clearing the requested mode keeps ConnectOnStartup and Update from reconnecting
            // later.
            Preferences.Mode = null; TrySavePreferences();
            log.Write("proxy-disconnect", reason);
            Begin("正在断开");
            try { await core.Pause(); }
            catch (Exception ex) { log.Write("proxy-disconnect", ex.ToString()); }
            finally { Connected = Recovering = WaitingForLoopback = CanRetryLoopback = false; Active = null; End("未连接"); }
        }

        /// <summary>
        /// Called by the tray's health tick while connected. A lost core is started again, a
        /// system proxy changed by someone else is left to them.
        /// </summary>
        public async Task LocalHealth(bool healthy)
        {
            // Skipped while any operation is running, so a health tick does not fight a connect.
            if (!Connected || Busy) return;
            // A healthy tick keeps the unconfirmed-configuration status rather than hiding it.
            if (healthy) { if (Status != "代理可用，配置待确认") Status = "已连接"; return; }
            if (core.Running && !core.ProxyIntact())
            {
                log.Write("proxy-health", "system-proxy-changed");
                Connected = false; Active = null; Status = "系统代理设置已变更"; Raise();
                // The core is paused without any reconnect attempt, and the requested mode is
                // kept.
                await core.Pause(); Raise(); return;
            }
            var token = NewOperation();
            var node = Active ?? Selected;
            Connected = false; Recovering = true; Begin("正在恢复代理…");
            try
            {
                // Up to three tries: a failure waits 2 s after the first and 4 s after the second,
                // and the third failure goes to the general catch. A closed loopback is not
                // retried but handed to Failed.
                for (var attempt = 1; ; attempt++)
                {
                    try { await Start(node, Mode, token); return; }
                    catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is LoopbackUnavailable) && attempt < RecoveryAttempts)
                    {
                        log.Write("proxy-recovery", "attempt=" + attempt + "\n" + ex);
                        await Task.Delay(2000 * attempt, token);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (LoopbackUnavailable ex) { Failed(ex, "proxy-recovery"); }
            catch (Exception ex) { log.Write("proxy-recovery", ex.ToString()); Status = "代理恢复失败"; Notice?.Invoke("代理恢复失败"); }
            finally { Recovering = false; End(); }
        }

        public async Task RetryLoopback()
        {
            CanRetryLoopback = CanOfferLoopbackRepair = false; Raise();
            if (RequestedMode != null) await Connect(RequestedMode.Value);
        }

        public async Task Shutdown()
        {
            // Both sources are cancelled before stopping, and the core is disposed even if Stop
            // throws.
            lifetime.Cancel(); operation.Cancel();
            try { await core.Stop(); }
            finally { core.Dispose(); }
        }

        internal ClientLogUpload CreateLogUpload()
        {
            // Logs are sent to the first configured origin.
            return api.CreateLogUpload(Store, Session, Catalog.Domains.Origins[0]);
        }

        public async Task<JObject> DiagnosticProxyState(CancellationToken token)
        {
            // The snapshot is taken on a pool thread.
            var snapshot = await Task.Run(() => core.DiagnosticSnapshot(), token);
            return new JObject
            {
                ["connected"] = Connected, ["busy"] = Busy, ["status"] = Status, ["mode"] = Mode.ToString(),
                ["requested_mode"] = RequestedMode?.ToString(), ["selected"] = ProxyTrace.Node(Selected), ["active"] = ProxyTrace.Node(Active),
                ["recovering"] = Recovering, ["waiting_for_loopback"] = WaitingForLoopback, ["renewal_open"] = RenewalOpen,
                ["node_count"] = Nodes.Count, ["no_plan"] = Session?.NoPlan, ["core"] = snapshot
            };
        }

        async Task Start(Node node, ConnectionMode mode, CancellationToken token)
        {
            // Connection state is set only after StartPool returns and the token is still live, so
            // a cancelled operation never marks itself connected.
            await core.StartPool(node, mode, Catalog.Rules, Preferences.LocalDomains, Nodes, token);
            token.ThrowIfCancellationRequested();
            Connected = true; Mode = mode; Active = node; WaitingForLoopback = CanRetryLoopback = CanOfferLoopbackRepair = false; Status = "已连接";
        }

        /// <summary>
        /// A closed loopback waits for it to come back, then offers retry and the repair tool;
        /// any other failure is said to the user.
        /// </summary>
        void Failed(Exception ex, string category)
        {
            log.Write(category, ex.ToString());
            Connected = false; Active = null; Status = "未连接";
            // The wait runs without being awaited; the WaitingForLoopback flag keeps a second wait
            // from starting.
            if (ex is LoopbackUnavailable) { if (!WaitingForLoopback) _ = WaitForLoopback(); }
            else Notice?.Invoke(ex is ClientFailure ? ex.Message : "当前线路连接失败，请尝试切换其他线路，或稍后重新连接。");
        }

        async Task WaitForLoopback()
        {
            WaitingForLoopback = true; Raise();
            // The token belongs to the operation current when the wait starts, so any later
            // NewOperation (a disconnect or another connect) ends the wait.
            var token = operation.Token; var until = DateTimeOffset.UtcNow + LoopbackWait;
            try
            {
                while (DateTimeOffset.UtcNow < until)
                {
                    await Task.Delay(5000, token);
                    if (!await core.CheckLoopback(token, "waiting")) continue;
                    WaitingForLoopback = false;
                    if (RequestedMode != null) await Connect(RequestedMode.Value);
                    return;
                }
                // After the deadline, the retry and repair options are offered and
                // LoopbackRepairSuggested is raised once.
                WaitingForLoopback = false; CanRetryLoopback = CanOfferLoopbackRepair = true; Raise();
                LoopbackRepairSuggested?.Invoke();
            }
            catch (OperationCanceledException) { WaitingForLoopback = false; Raise(); }
        }

        void Remember(ConnectionMode mode, Node node)
        {
            Preferences.Mode = mode; Preferences.Node = node.Id; TrySavePreferences();
        }

        void TrySavePreferences()
        {
            try { SavePreferences(); } catch (Exception ex) { log.Write("preferences", ex.ToString()); }
        }

        CancellationToken NewOperation()
        {
            // Linked to lifetime, so Shutdown cancels it too; the exchange makes the newest source
            // current before the old one is cancelled.
            var next = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var old = Interlocked.Exchange(ref operation, next); old.Cancel();
            return next.Token;
        }

        void Begin(string status) { Interlocked.Increment(ref busy); Status = status; Raise(); }

        void End(string status = null)
        {
            Interlocked.Decrement(ref busy);
            // An explicit status wins; otherwise a leftover "正在…" text is replaced once no work
            // remains. For example, "正在登录…" becomes "已连接" or "未连接", depending on Connected.
            if (status != null) Status = status;
            else if (!Busy && Status.StartsWith("正在", StringComparison.Ordinal)) Status = Connected ? "已连接" : "未连接";
            Raise();
        }

        void Raise() { Changed?.Invoke(); }

        T ReadJson<T>(string name) where T : class
        {
            // A missing file gives null; any read or parse failure is logged by exception type and
            // also gives null.
            try { var data = Store.Read(name); return data == null ? null : JsonConvert.DeserializeObject<T>(Validation.Utf8.GetString(data)); }
            catch (Exception ex) { log.Write("read-" + name, ex.GetType().Name); return null; }
        }
    }
}
