/*
 * Keeps the domain configuration and the routing rule set the program works from. It starts from
 * embedded resources and then overrides them with copies cached in the data store. ChangeSource
 * downloads a configuration, caches it together with its address and swaps Domains in.
 * RefreshRules downloads rules from Domains.RulesUrl, one call at a time, and caches them along
 * with a success record. Every time Rules or the DNS backup list changes, Rules is rebuilt with
 * the current list. NetworkDiagnostics turns request timings and exception chains into JSON for
 * the log.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    public sealed class Catalog
    {
        readonly DataStore store; readonly ITransport transport; readonly EncryptedLog log;
        readonly SemaphoreSlim rulesGate = new SemaphoreSlim(1);
        /// <summary>
        /// Earliest time an unforced RefreshRules may download; MinValue means it is due now.
        /// </summary>
        DateTimeOffset nextRules = DateTimeOffset.MinValue;
        /// <summary>
        /// Each ChangeSource call takes the next number, and a download that finishes after a newer
        /// call has started is abandoned as cancelled.
        /// </summary>
        int sourceGeneration;
        public string Source { get; private set; } = "https://config.example/s.json";
        public DomainConfig Domains { get; private set; }
        public RuleSet Rules { get; private set; }
        public string RuleStatus { get; private set; } = "内置规则";
        /// <summary>
        /// Restored at startup only when the stored revision matches the rules actually loaded.
        /// </summary>
        public DateTimeOffset? LastRulesSuccess { get; private set; }
        /// <summary>
        /// Raised after every RefreshRules call that got past the gate, and by ChangeSource when
        /// the DNS backup list changes.
        /// </summary>
        public event Action RulesChanged;
        public Catalog(DataStore store, ITransport transport, EncryptedLog log)
        {
            this.store = store; this.transport = transport; this.log = log;
            // Embedded defaults come first, so a cache that fails to read or parse leaves working
            // values in place.
            Domains = DomainConfig.Parse(DataStore.Resource("domains.json"));
            Rules = RuleSet.Parse(DataStore.Resource("routing-rules.json"));
            try
            {
                var data = store.Read("domains-cache.json");
                // The cache is JSON holding the source address and the base64 config body; Domains
                // and Source are assigned only after both parse, so a bad cache changes neither.
                if (data != null) { var json = Validation.Json(data); var source = Validation.Url((string)json["source"], true, false).AbsoluteUri; var parsed = DomainConfig.Parse(Convert.FromBase64String((string)json["content"])); Domains = parsed; Source = source; }
            } catch (Exception exception) { log?.Write("domains-cache", exception.ToString()); }
            try
            {
                var data = store.Read("rules-cache.json");
                var cached = data == null ? null : RuleSet.Parse(data);
                if (cached != null) { Rules = cached; RuleStatus = "缓存规则"; }
            } catch (Exception exception) { log?.Write("rules-cache", exception.ToString()); }
            // Applied after both cache loads, so the rules carry the DNS backup list of whichever
            // domain config won.
            Rules = Rules.WithDnsBackup(Domains.DnsBackup);
            try
            {
                var data = store.Read("rules-success.json");
                // A success time recorded for a different revision is ignored rather than shown
                // against these rules.
                if (data != null) { var json = Validation.Json(data); if ((string)json["revision"] == Rules.Revision) LastRulesSuccess = Validation.Date((string)json["time"]); }
            } catch (Exception exception) { log?.Write("rules-success", exception.ToString()); }
        }
        /// <summary>
        /// Empty input gives the default address; otherwise the path is forced to end in /s.json,
        /// e.g. path /cfg/ becomes /cfg/s.json and /a/s.json is kept as is.
        /// </summary>
        public static string ConfigAddress(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "https://config.example/s.json";
            var builder = new UriBuilder(Validation.Url(input.Trim(), true, false)); if (!builder.Path.EndsWith("/s.json", StringComparison.Ordinal)) builder.Path = builder.Path.TrimEnd('/') + "/s.json"; return builder.Uri.AbsoluteUri;
        }
        public async Task ChangeSource(string source, CancellationToken token)
        {
            source = ConfigAddress(source); var generation = Interlocked.Increment(ref sourceGeneration);
            var reply = await transport.Send(source, null, 262144, 25, token);
            if (reply.Status < 200 || reply.Status >= 300) throw new ClientFailure("配置下载失败（HTTP " + reply.Status + "）", false, false);
            // Parsing, the cancellation check and the generation check all come before any state
            // is touched, so a failed, cancelled or stale call writes nothing.
            var parsed = DomainConfig.Parse(reply.Body); token.ThrowIfCancellationRequested(); if (generation != sourceGeneration) throw new OperationCanceledException();
            var cache = new JObject { ["source"] = source, ["content"] = Convert.ToBase64String(reply.Body) };
            store.Write("domains-cache.json", Validation.Utf8.GetBytes(cache.ToString()));
            // Both comparisons must run before Domains is replaced, since they read the old
            // values; DNS lists are compared item by item, ordinally.
            var changedRulesUrl = Domains.RulesUrl != parsed.RulesUrl;
            var changedDns = !Domains.DnsBackup.SequenceEqual(parsed.DnsBackup, StringComparer.Ordinal);
            Domains = parsed; Source = source;
            // Clearing the throttle lets the next RefreshRules fetch from the new address
            // immediately.
            if (changedRulesUrl) nextRules = DateTimeOffset.MinValue;
            if (changedDns) { Rules = Rules.WithDnsBackup(parsed.DnsBackup); log?.Write("dns-backup-config", new JObject { ["count"] = parsed.DnsBackup.Length }.ToString(Formatting.None)); RulesChanged?.Invoke(); }
        }
        public async Task RefreshDomains(CancellationToken token)
        {
            // Re-downloads the current Source; any failure, including cancellation, is logged and
            // swallowed, so the existing configuration stays.
            try { await ChangeSource(Source, token); } catch (Exception exception) { log?.Write("domains-refresh", NetworkDiagnostics.Failure(exception).ToString()); }
        }
        /// <summary>
        /// Returns true only when new rules were downloaded and applied; the finally block releases
        /// the gate and raises RulesChanged on every path, including throttled returns.
        /// </summary>
        public async Task<bool> RefreshRules(CancellationToken token, bool force = false)
        {
            await rulesGate.WaitAsync(token);
            try
            {
                if (!force && DateTimeOffset.UtcNow < nextRules) return false;
                // The 15-minute delay is set before downloading, so a failure retries no sooner
                // than that; a success replaces it with Rules.Hours hours.
                nextRules = DateTimeOffset.UtcNow.AddMinutes(15); int? httpStatus = null;
                // Cancellation propagates; any other failure sets the failure status, logs the
                // HTTP status if one arrived plus the exception chain, and returns false with
                // Rules unchanged.
                try
                {
                    var requested = Domains.RulesUrl; var reply = await transport.Send(requested, null, 8388608, 25, token); httpStatus = reply.Status;
                    if (reply.Status < 200 || reply.Status >= 300) throw new ClientFailure("配置下载失败（HTTP " + reply.Status + "）", false, false);
                    // If ChangeSource switched the rules address during the download, this result
                    // belongs to the old address and is discarded.
                    var ruleSet = RuleSet.Parse(reply.Body); token.ThrowIfCancellationRequested(); if (requested != Domains.RulesUrl) return false;
                    store.Write("rules-cache.json", reply.Body); Rules = ruleSet.WithDnsBackup(Domains.DnsBackup);
                    var time = DateTimeOffset.UtcNow;
                    // The revision is stored with the time so the constructor can match it against
                    // the cached rules.
                    store.Write("rules-success.json", Validation.Utf8.GetBytes(new JObject { ["time"] = time.ToString("O"), ["revision"] = Rules.Revision }.ToString()));
                    LastRulesSuccess = time; RuleStatus = "缓存规则"; nextRules = DateTimeOffset.UtcNow.AddHours(Rules.Hours); return true;
                }
                catch (OperationCanceledException) { throw; } catch (Exception exception) { RuleStatus = "最近检查失败，继续使用本地规则"; log?.Write("rules-refresh", new JObject { ["http_status"] = httpStatus, ["error"] = NetworkDiagnostics.Failure(exception) }.ToString()); return false; }
            }
            finally { rulesGate.Release(); RulesChanged?.Invoke(); }
        }
    }
    sealed class NetworkDiagnostics
    {
        readonly System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        internal string Phase = "waiting-response-headers";
        internal long? HeadersMs, BodyMs;
        internal int? HttpStatus;
        internal long BytesRead;
        /// <summary>
        /// Records when headers arrived and moves the phase on to body reading.
        /// </summary>
        internal void Headers(int status) { HeadersMs = timer.ElapsedMilliseconds; HttpStatus = status; Phase = "reading-response-body"; }
        internal JObject Snapshot(bool timedOut, bool cancelled)
        {
            var elapsed = timer.ElapsedMilliseconds;
            // body_ms is time since headers, e.g. headers at 120 ms and a snapshot at 500 ms give
            // 380; it is null if headers never arrived.
            return new JObject { ["phase"] = Phase, ["elapsed_ms"] = elapsed, ["headers_ms"] = HeadersMs, ["body_ms"] = HeadersMs.HasValue ? (JToken)(elapsed - HeadersMs.Value) : null, ["http_status"] = HttpStatus, ["bytes_read"] = BytesRead, ["timed_out"] = timedOut, ["cancelled"] = cancelled };
        }
        /// <summary>
        /// Walks the exception and its inner exceptions, keeping at most 12 entries, and adds
        /// Win32, web and socket codes where the type carries them.
        /// </summary>
        internal static JObject Failure(Exception error)
        {
            var chain = new JArray();
            for (var current = error; current != null && chain.Count < 12; current = current.InnerException)
            {
                var item = new JObject { ["type"] = current.GetType().FullName, ["hresult"] = current.HResult };
                if (current is System.ComponentModel.Win32Exception win32) item["native_error"] = win32.NativeErrorCode;
                if (current is System.Net.WebException web) item["web_status"] = web.Status.ToString();
                if (current is System.Net.Sockets.SocketException socket) { item["socket_error"] = socket.SocketErrorCode.ToString(); item["native_error"] = socket.NativeErrorCode; }
                chain.Add(item);
            }
            // Transport details travel in the exception's Data as a JSON string and are parsed
            // back; a missing or non-string value gives null.
            var transportText = error.Data["Quarirel.Network"] as string;
            return new JObject { ["transport"] = transportText == null ? null : JObject.Parse(transportText), ["exceptions"] = chain };
        }
        /// <summary>
        /// Returns scheme, host and port only, or a fixed marker for text that is not an absolute
        /// URI.
        /// </summary>
        internal static string Origin(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "[invalid-url]";
            return uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
        }
    }
}
