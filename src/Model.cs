using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>The menu casts 0..2 to these, so the order is fixed.</summary>
    public enum ConnectionMode { Automatic, Global, Tun }

    /// <summary>
    /// One subscription line. Saved with Newtonsoft (nodes.bin), so only Uri, Name, Protocol and
    /// Proxy are stored; Id is always recomputed from the link.
    /// </summary>
    public sealed class Node
    {
        string uri, id;
        public string Uri { get { return uri; } set { uri = value; id = null; } }
        public string Name { get; set; }
        public string Protocol { get; set; }
        public JObject Proxy { get; set; }
        /// <summary>
        /// Lowercase SHA-256 of the link: the same link always gives the same core proxy name
        /// (QuarirelNode-Id), which the log filter expects as 64 hex digits.
        /// </summary>
        [JsonIgnore]
        public string Id { get { return id ?? (id = Validation.Hash(uri ?? "").ToLowerInvariant()); } }
    }

    /// <summary>
    /// Routing rules: {"revision","hours","proxy":[domains],"direct":[domains],"cidrs":[CIDRs]}.
    /// Any fault in the file is a FormatException, so the caller keeps the rules it had.
    /// </summary>
    public sealed class RuleSet
    {
        public string Revision { get; private set; }
        public int Hours { get; private set; }
        public string[] ProxyDomains { get; private set; }
        public string[] DirectDomains { get; private set; }
        public string[] DirectCidrs { get; private set; }
        /// <summary>Comes from the domain config, not the rules file; never null.</summary>
        public string[] DnsBackup { get; private set; } = new string[0];

        public static RuleSet Parse(byte[] bytes)
        {
            JObject json;
            try { json = Validation.Json(bytes); }
            catch (Exception ex) when (ex is JsonException || ex is DecoderFallbackException) { throw new FormatException("分流规则格式无效", ex); }
            var revision = json["revision"]?.Type == JTokenType.String ? (string)json["revision"] : null;
            // The revision is shown in settings and compared with the saved success record.
            if (revision == null || !Regex.IsMatch(revision, @"\A[0-9A-Za-z._-]{1,64}\z")) throw new FormatException("分流规则版本无效");
            // At most 30 days between checks; the refresh timer adds these hours to now.
            if (json["hours"]?.Type != JTokenType.Integer || (long)json["hours"] < 1 || (long)json["hours"] > 720) throw new FormatException("分流规则更新间隔无效");
            return new RuleSet
            {
                Revision = revision, Hours = (int)json["hours"],
                ProxyDomains = List(json, "proxy", Validation.Domain),
                DirectDomains = List(json, "direct", Validation.Domain),
                DirectCidrs = List(json, "cidrs", Validation.Cidr)
            };
        }

        static string[] List(JObject json, string name, Func<string, string> check)
        {
            if (!(json[name] is JArray array) || array.Any(t => t.Type != JTokenType.String)) throw new FormatException("分流规则格式无效");
            return array.Select(t => check((string)t)).ToArray();
        }

        /// <summary>A copy with the given backup resolvers; the rules themselves are shared.</summary>
        public RuleSet WithDnsBackup(string[] dnsBackup)
        {
            var copy = (RuleSet)MemberwiseClone();
            copy.DnsBackup = (string[])(dnsBackup ?? new string[0]).Clone();
            return copy;
        }
    }
}
