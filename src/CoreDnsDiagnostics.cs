/*
 * Classifies core log lines that report DNS resolution failures as node or website failures,
 * writes a throttled structured record of each, and queues a user notice only after repeated
 * failures. Describe parses a single line and keeps no state. Observe feeds its result into
 * per-target timers guarded by gate. TakeNotice hands out the pending notice at most once and then
 * starts a quiet period.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Quarirel {
    // DNS failures toward encrypted node callbacks are a user routing problem.
    // DNS failures from the browser processed by the local core are deliberately
    // generic because the affected domain can be any website, WebView2 component,
    // installer, or operating-system service rather than the application backend.
    internal sealed class CoreDnsDiagnostics {
        internal const string NodeNotice = "代理节点域名解析失败，请尝试切换线路";
        internal const string SiteNotice = "网站域名解析失败，请稍后重试；持续失败请上传日志联系支持";

        readonly EncryptedLog log;
        readonly object gate = new object();
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Per-bucket timestamps, where index 0 holds node failures and index 1 holds website
        /// failures. Each start value sits just past its window, so the first failure is neither a
        /// repeat nor throttled: at now=0, 0-(-30001)=30001 &gt; 30000 and 0-(-10001)=10001 &gt;=
        /// 10000.
        /// </summary>
        readonly long[] lastFailure = { -30000 - 1, -30000 - 1 };
        readonly long[] lastRecord = { -10000 - 1, -10000 - 1 };
        long lastNotice = -300000 - 1;
        string pending;
        long pendingAt;
        static readonly Regex NodeFailure = new Regex(
            @":\d{1,5} connect error: dns resolve failed",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Resolver = new Regex(
            @"requesting https://(?<host>[a-z0-9.\-\[\]:]+)(?=/)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex BootstrapFailure = new Regex(
            @"first error: read udp [^\s]+:53: (?:i/o timeout|connection refused)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal CoreDnsDiagnostics(EncryptedLog log) { this.log = log; }

        internal static JObject Describe(string line) {
            if (line.IndexOf("dns resolve failed", StringComparison.OrdinalIgnoreCase) < 0) return null;
            var node = NodeFailure.IsMatch(line);
            if (!node && line.IndexOf("error: dns resolve failed", StringComparison.OrdinalIgnoreCase) < 0) {
                return null;
            }
            var resolver = Resolver.Match(line);
            // stage becomes resolver-host-lookup only when the line names an https resolver host
            // and also shows a UDP query to port 53 timing out or being refused. timeout is true
            // if either timeout wording appears anywhere in the line.
            return new JObject {
                ["target"] = node ? "node" : "website",
                ["stage"] = resolver.Success && BootstrapFailure.IsMatch(line)
                    ? "resolver-host-lookup" : "dns-query",
                // Do not persist DNS server IPs from user guidance or imports.
                ["resolver"] = resolver.Success ? resolver.Groups["host"].Value : JValue.CreateNull(),
                ["timeout"] = line.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("deadline exceeded", StringComparison.OrdinalIgnoreCase) >= 0
            };
        }

        internal void Observe(string line) {
            var detail = Describe(line);
            if (detail == null) return;
            bool node = (string)detail["target"] == "node";
            int bucket = node ? 0 : 1;
            lock (gate) {
                long now = clock.ElapsedMilliseconds;
                // A notice is queued only for the second failure of the same kind within 30 s, and
                // only at least 5 min after the last notice handed out. A node notice may replace
                // a pending website notice, never the reverse. Example: node failures at 0 and
                // 12000 ms queue the node notice with pendingAt=12000.
                if (now - lastFailure[bucket] <= 30000 && now - lastNotice >= 300000
                    && (pending == null || node)) {
                    pending = node ? NodeNotice : SiteNotice; pendingAt = now;
                }
                // Updated before the record throttle, so failures whose log record is suppressed
                // still count toward the repeat window; at most one record per bucket is written
                // every 10 s.
                lastFailure[bucket] = now;
                if (now - lastRecord[bucket] < 10000) return;
                lastRecord[bucket] = now;
            }
            // The host is swapped for a fixed placeholder, so the log shows only whether a
            // resolver was named.
            if (detail["resolver"].Type != JTokenType.Null) {
                detail["resolver"] = "[DNS 解析器]";
            }
            log.Write("core-dns-failure", detail.ToString(Newtonsoft.Json.Formatting.None));
        }

        internal string TakeNotice() {
            lock (gate) {
                var value = pending; pending = null;
                long elapsedAt = clock.ElapsedMilliseconds;
                // A notice older than 15 s is dropped. Returning one starts the 5-minute quiet
                // period: a notice taken at 20000 ms lets the next be queued from 320000 ms.
                if (value == null || elapsedAt - pendingAt > 15000) return null;
                lastNotice = elapsedAt;
                return value;
            }
        }
    }
}
