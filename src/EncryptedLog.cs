/*
 * Records diagnostic entries as individually encrypted JSON lines in size-capped, rotating files
 * inside the data store. Known node addresses are masked first, and core output also passes
 * through MihomoLog sanitizing and a traffic aggregator. Each record is then encrypted outside the
 * lock and appended under it to the main log and, for selected categories, to a smaller priority
 * journal. RegisterNodeAddresses rebuilds the masking pattern under the lock and publishes it with
 * a volatile write, so writers read it without locking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    public sealed class EncryptedLog
    {
        private readonly DataStore store;
        private readonly object gate = new object();
        private readonly CoreTrafficDiagnostics traffic = new CoreTrafficDiagnostics(null);
        // Client diagnostics are most inspected immediately after network or
        // login failures. Keep a bounded encrypted priority journal with a
        // longer startup/login/switch history, independent of high-volume
        // Core logs pushing it out.
        internal const string PriorityLog = "diagnostics-priority.enc";
        internal const string PreviousPriorityLog = "diagnostics-priority.previous.enc";
        internal const string TunPriorityLog = "tun-diagnostics-priority.enc";
        /// <summary>
        /// Compared ignoring case, so a host seen in different letter case is added once.
        /// </summary>
        private readonly HashSet<string> nodeAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first address is registered.
        /// </summary>
        private Regex nodeAddressPattern;
        public EncryptedLog(DataStore store) { this.store = store; }

        internal void RegisterNodeAddresses(IEnumerable<Node> nodes)
        {
            lock (gate)
            {
                var changed = false;
                foreach (var node in nodes)
                {
                    // A null node or a missing proxy server yields a null host, which
                    // AddNodeAddress rejects.
                    changed |= AddNodeAddress((string)node?.Proxy?["server"]);
                    if (Uri.TryCreate(node?.Uri, UriKind.Absolute, out var endpoint))
                        changed |= AddNodeAddress(endpoint.Host);
                }
                // The pattern is rebuilt only when a new address was added.
                if (!changed) return;
                // Addresses are matched only as whole tokens, never as
                // substrings of longer host names.
                var alternatives = nodeAddresses.OrderByDescending(address => address.Length)
                    .Select(Regex.Escape);
                // Longest-first ordering makes the alternation try example.com.cn before
                // example.com. A dot is not a boundary character, so the shorter name would
                // otherwise match and leave .cn unmasked.
                Volatile.Write(ref nodeAddressPattern, new Regex(
                    "(?<![A-Za-z0-9_-])(?:" + string.Join("|", alternatives) +
                    ")(?![A-Za-z0-9_-])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            }
        }

        private bool AddNodeAddress(string host)
        {
            // Strips IPv6 brackets and a trailing root dot. CheckHostName returns Unknown for
            // null, empty or malformed values, and the method reports true only for a newly added
            // address.
            var value = host?.Trim('[', ']').TrimEnd('.');
            return Uri.CheckHostName(value) != UriHostNameType.Unknown && nodeAddresses.Add(value);
        }

        private static string MaskNodeAddress(Match match)
        {
            var value = match.Value;
            // IP addresses are replaced whole. DNS names of 7 characters or fewer become ***, and
            // longer ones keep their first 3 and last 4 characters, so proxy.example.com becomes
            // pro***.com.
            if (Uri.CheckHostName(value) != UriHostNameType.Dns) return "[节点 IP]";
            return value.Length <= 7 ? "***" :
                value.Substring(0, 3) + "***" + value.Substring(value.Length - 4);
        }

        // Log lines sometimes include remote proxy endpoints; those are masked
        // on the diagnostic copy only.

        internal static string EncryptEntry(string category, string content)
        {
            // The client key never belongs in a diagnostic bundle.
            content = (content ?? "").Replace("ENLINK_KEY_BASE64_PLACEHOLDER", "[key omitted]");
            // Content over 262,144 UTF-8 bytes is replaced by a marker, which keeps the record
            // well under the 1 MiB main-log limit.
            if (Validation.Utf8.GetByteCount(content) > 256 * 1024)
                content = "[entry exceeds 256 KiB]";
            var serialized = Validation.Utf8.GetBytes(JsonConvert.SerializeObject(new {
                time = DateTimeOffset.UtcNow, category, content }));
            // Each entry gets a fresh 32-byte AES key and 12-byte nonce. The key is wrapped with
            // RSA-OAEP under the embedded public key, so reading an entry needs the matching
            // private key.
            var dataKey = Crypto.Random(32);
            var nonce = Crypto.Random(12);
            try {
                byte[] encryptedKey;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Leaves no key container behind when the provider is disposed.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(Validation.Utf8.GetString(DataStore.Resource("log-public-key.xml")));
                    encryptedKey = rsa.Encrypt(dataKey, true);
                }
                // Each entry is one self-contained JSON line, and v identifies this layout.
                return JsonConvert.SerializeObject(new {
                    v = 1,
                    key = Convert.ToBase64String(encryptedKey),
                    nonce = Convert.ToBase64String(nonce),
                    data = Convert.ToBase64String(Crypto.Gcm(true, dataKey, nonce, serialized))
                }) + Environment.NewLine;
            }
            finally { Array.Clear(dataKey, 0, dataKey.Length); Array.Clear(serialized, 0, serialized.Length); }
        }

        public void Write(string category, string content)
        {
            // Every failure is swallowed, so logging never throws into the caller.
            try {
                // Read once, so a concurrent re-registration cannot change the pattern partway
                // through this entry.
                var addressPattern = Volatile.Read(ref nodeAddressPattern);
                // These categories carry core output and get MihomoLog's sanitizing, which also
                // receives the address pattern. Other categories only have node addresses masked.
                if (category == "core" || category == "core-error" || category == "tun-core" ||
                    category == "core-config-check")
                    content = MihomoLog.Sanitize(content, addressPattern, MaskNodeAddress);
                else if (addressPattern != null && content != null) content = addressPattern.Replace(content, MaskNodeAddress);
                WriteRecord(category, content);
            } catch {}
        }

        internal void ObserveCoreOutput(string category, string line)
        {
            try {
                string json;
                var display = MihomoLog.SanitizeLine(
                    line, Volatile.Read(ref nodeAddressPattern), MaskNodeAddress, out json);
                // A line with no JSON part is recorded as sanitized text, with no traffic
                // accounting.
                if (json == null) { WriteRecord(category, display); return; }
                JObject aggregate;
                // Every non-traffic status/error line stays independently
                // searchable. Traffic lines update only the bounded aggregate.
                var logged = traffic.Observe(json, out aggregate);
                // A single line can produce both a summary and its own record, and the summary is
                // written first.
                if (aggregate != null) WriteRecord("core-traffic", aggregate.ToString(Formatting.None));
                if (logged) WriteRecord(category, display);
            } catch {}
        }

        internal JObject TrafficSnapshot() { return traffic.Snapshot(); }

        internal void FlushTraffic()
        {
            // Finish hands back any pending aggregate. It goes through Write, so address masking
            // runs again and write failures are swallowed.
            var aggregate = traffic.Finish();
            if (aggregate != null)
                Write("core-traffic", aggregate.ToString(Formatting.None));
        }

        private void WriteRecord(string category, string content)
        {
            // Encryption, including the RSA key wrap, runs before the lock is taken, so only the
            // file appends are serialized.
            var line = EncryptEntry(category, content);
            lock (gate)
            {
                Append("diagnostics.enc", "diagnostics.previous.enc", line, 1 * 1024 * 1024);
                // Priority records are also kept in a 128 KiB journal, so a burst of core output
                // in the 1 MiB main log cannot push them out.
                if (PriorityCategory(category)) Append(PriorityLog, PreviousPriorityLog, line, 128 * 1024);
            }
        }

        /// <summary>
        /// Exact names and prefix matches pick startup, proxy, connection, TUN, login and refresh
        /// events for the priority journal.
        /// </summary>
        private static bool PriorityCategory(string category)
        {
            return category == "client-startup" || category == "startup" || category == "windows-startup" ||
                category == "proxy-action" || category == "proxy-lifecycle" || category == "proxy-port" ||
                category.StartsWith("proxy-start", StringComparison.Ordinal) || category.StartsWith("proxy-preparation", StringComparison.Ordinal) ||
                category.StartsWith("proxy-standby", StringComparison.Ordinal) ||
                category.StartsWith("proxy-switch", StringComparison.Ordinal) || category.StartsWith("proxy-reload", StringComparison.Ordinal) ||
                category.StartsWith("proxy-stop", StringComparison.Ordinal) || category.StartsWith("proxy-restore", StringComparison.Ordinal) ||
                category.StartsWith("proxy-pause", StringComparison.Ordinal) ||
                category.StartsWith("proxy-activation", StringComparison.Ordinal) ||
                category == "connection" || category == "proxy-health" || category == "proxy-forwarding-probe" ||
                category == "system-proxy-query" || category == "core-recovery" ||
                category == "proxy-loopback-self-check" || category == "loopback-recovery" ||
                category == "core-dns-failure" || category == "tun-lifecycle" ||
                category.StartsWith("tun-switch", StringComparison.Ordinal) || category == "tun-start-context" ||
                category == "tun-start-diagnostics" ||
                category == "login-network" || category == "login-exhausted" ||
                category == "subscription-result" || category == "subscription-http" ||
                category == "rules-refresh" || category == "domains-refresh";
        }

        private void Append(string name, string previousName, string line, int limit)
        {
            int bytes = Validation.Utf8.GetByteCount(line);
            // A line longer than the limit is dropped rather than rotated in. Base64 inflates the
            // encrypted JSON by about a third, so content of about 100 KiB already exceeds the 128
            // KiB priority journal.
            if (bytes > limit) return;
            var path = store.PathFor(name);
            var previous = store.PathFor(previousName);
            // Either file last written more than 7 days ago is deleted before appending, so old
            // diagnostics expire even without rotation.
            foreach (var candidate in new[] { path, previous })
                if (File.Exists(candidate) && DateTime.UtcNow - File.GetLastWriteTimeUtc(candidate) > TimeSpan.FromDays(7))
                    File.Delete(candidate);
            // Rotation keeps one previous file, so each pair stays near twice the limit. With a 1
            // MiB limit, a 1,040,000-byte log plus a 10,000-byte line exceeds 1,048,576, so the
            // log becomes the previous file and the line starts a new one.
            if (File.Exists(path) && new FileInfo(path).Length + bytes > limit) {
                if (File.Exists(previous)) File.Delete(previous);
                File.Move(path, previous);
            }
            File.AppendAllText(path, line, Validation.Utf8);
        }
    }
}
