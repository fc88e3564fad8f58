// Stand-in for the Mihomo proxy core (core/mihomo.exe). "-t -d DIR -f FILE" checks a configuration;
// "-d DIR -f FILE" runs it: Mihomo's log lines on stdout, the external-controller API and a mixed
// HTTP/SOCKS5 port that applies the rules and mode. It reads the JSON that CoreConfig writes (YAML's
// flow form) and speaks none of the node protocols: traffic routed to a node connects directly and
// is logged as going through that node.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mihomo
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Without -d the home folder here is the working directory, and without -f the file is
            // config.yaml in the working directory; Mihomo instead defaults the home folder to
            // ~/.config/mihomo and the file to config.yaml inside the home folder.
            bool test = false; string home = Environment.CurrentDirectory, file = "config.yaml";
            // Only -t, -d and -f are read, each value taken as the next argument, and any other
            // argument ends the run with exit code 2; Mihomo's Go flag parser also takes forms
            // such as -f=FILE or --t, and Mihomo has further flags such as -v, -ext-ctl and
            // -secret.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-t") test = true;
                else if (args[i] == "-d" && i + 1 < args.Length) home = args[++i];
                else if (args[i] == "-f" && i + 1 < args.Length) file = args[++i];
                else { Console.Error.WriteLine("flag provided but not defined: " + args[i]); return 2; }
            }
            // Like Mihomo: -f is taken from the working directory, -d is the home folder.
            file = Path.GetFullPath(file);
            Config config;
            try { config = Config.Load(file); }
            catch (ConfigException e)
            {
                Log.Write(test ? "error" : "fatal", "Parse config error: " + e.Message);
                if (test) Console.WriteLine("configuration file " + file + " test failed");
                return 1;
            }
            if (test) { Console.WriteLine("configuration file " + file + " test is successful"); return 0; }
            Directory.SetCurrentDirectory(Directory.CreateDirectory(home).FullName);
            new Engine(config, file).Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>Mihomo's logrus text format, which the client's StartupBudget and MihomoLog read.</summary>
    static class Log
    {
        static readonly string[] Levels = { "debug", "info", "warning", "error", "silent" };
        static readonly object gate = new object();
        internal static volatile int Threshold = 1;

        internal static int Rank(string level)
        {
            int rank = Array.IndexOf(Levels, level);
            if (rank < 0) throw new ConfigException("invalid log-level: " + level);
            return rank;
        }

        internal static void Write(string level, string message)
        {
            if (level != "fatal" && Rank(level) < Threshold) return;
            var time = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'00'zzz", CultureInfo.InvariantCulture);
            lock (gate)
            {
                Console.Out.WriteLine("time=\"" + time + "\" level=" + level + " msg=\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                Console.Out.Flush();
            }
        }
    }

    sealed class ConfigException : Exception { internal ConfigException(string message) : base(message) { } }

    sealed class Group
    {
        internal string Name;
        internal string[] All;
        /// <summary>The selection; with store-selected off a (re)load starts at the first entry.</summary>
        internal volatile string Now;
    }

    sealed class Rule
    {
        internal string Kind, Payload, Target;
        internal IPAddress Network; internal int Prefix;

        /// <summary>The rule type as the API names it (and as traffic lines print it).</summary>
        internal string ApiType
        {
            get { return Kind == "DOMAIN" ? "Domain" : Kind == "DOMAIN-SUFFIX" ? "DomainSuffix" : Kind == "DOMAIN-KEYWORD" ? "DomainKeyword" : Kind == "MATCH" ? "Match" : "IPCIDR"; }
        }

        internal bool Matches(string host, Func<IPAddress> address)
        {
            switch (Kind)
            {
                case "MATCH": return true;
                case "DOMAIN": return host != null && host == Payload;
                case "DOMAIN-SUFFIX": return host != null && (host == Payload || host.EndsWith("." + Payload, StringComparison.Ordinal));
                case "DOMAIN-KEYWORD": return host != null && host.Contains(Payload);
                default:
                    var ip = address();
                    return ip != null && ip.AddressFamily == Network.AddressFamily && Config.Mask(ip.GetAddressBytes(), Prefix).SequenceEqual(Network.GetAddressBytes());
            }
        }
    }

    /// <summary>
    /// The parts of a Mihomo configuration that CoreConfig writes and this stand-in acts on. Unknown
    /// keys (dns, profile, ...) are accepted and left alone, as Mihomo does with keys it has no use for.
    /// </summary>
    sealed class Config
    {
        static readonly string[] Builtin = { "DIRECT", "REJECT", "REJECT-DROP" };
        static readonly Dictionary<string, string> ProxyTypes = new Dictionary<string, string> {
            ["vless"] = "Vless", ["hysteria2"] = "Hysteria2", ["anytls"] = "AnyTLS" };
        internal int MixedPort; internal string Listen, Mode, LogLevel, Controller, Secret;
        internal bool AllowLan, Ipv6, Tun;
        /// <summary>Node name to its adapter type as the API reports it.</summary>
        internal readonly Dictionary<string, string> Proxies = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>(StringComparer.Ordinal);
        internal readonly List<Rule> Rules = new List<Rule>();

        internal static Config Load(string path)
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new ConfigException(e.Message); }
            return Parse(text);
        }

        internal static Config Parse(string text)
        {
            JObject root;
            // Only JSON parses here, so block-style YAML, which Mihomo reads, fails as a parse
            // error.
            try { root = JObject.Parse(text); }
            catch (JsonException e) { throw new ConfigException("yaml: " + e.Message); }
            try { return new Config(root); }
            // A value of the wrong JSON type (e.g. a string port) is a decoding error, as in Mihomo.
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            { throw new ConfigException("yaml: unmarshal errors: " + e.Message); }
        }

        Config(JObject root)
        {
            MixedPort = (int?)root["mixed-port"] ?? 0;
            if (MixedPort < 0 || MixedPort > 65535) throw new ConfigException("invalid mixed-port: " + MixedPort);
            AllowLan = (bool?)root["allow-lan"] ?? false;
            Ipv6 = (bool?)root["ipv6"] ?? true;
            Tun = (bool?)root["tun"]?["enable"] ?? false;
            // Without allow-lan Mihomo listens on loopback only, whatever bind-address says.
            var bind = (string)root["bind-address"] ?? "*";
            Listen = !AllowLan ? "127.0.0.1" : bind == "*" ? "0.0.0.0" : bind;
            Mode = ((string)root["mode"] ?? "rule").ToLowerInvariant();
            if (Mode != "rule" && Mode != "global" && Mode != "direct") throw new ConfigException("invalid mode: " + Mode);
            LogLevel = (string)root["log-level"] ?? "info"; Log.Rank(LogLevel);
            Controller = (string)root["external-controller"] ?? "";
            if (Controller != "") Endpoint(Controller);
            Secret = (string)root["secret"] ?? "";
            var proxies = (JArray)root["proxies"] ?? new JArray();
            for (int i = 0; i < proxies.Count; i++)
            {
                var proxy = (JObject)proxies[i];
                var name = (string)proxy["name"]; var type = (string)proxy["type"];
                if (string.IsNullOrEmpty(name)) throw new ConfigException("proxy " + i + ": missing name");
                string display;
                // Only vless, hysteria2 and anytls nodes are accepted, each checked just for name,
                // server, port and uuid or password; Mihomo also supports types such as ss, vmess
                // and trojan, which are rejected here as unsupported.
                if (type == null || !ProxyTypes.TryGetValue(type, out display)) throw new ConfigException("proxy " + i + ": unsupport proxy type: " + type);
                int port = (int?)proxy["port"] ?? 0;
                if (string.IsNullOrEmpty((string)proxy["server"]) || port < 1 || port > 65535) throw new ConfigException("proxy " + i + ": missing or invalid server/port");
                if (string.IsNullOrEmpty((string)proxy[type == "vless" ? "uuid" : "password"])) throw new ConfigException("proxy " + i + ": missing " + (type == "vless" ? "uuid" : "password"));
                if (Builtin.Contains(name) || Proxies.ContainsKey(name)) throw new ConfigException("proxy " + name + " is the duplicate name");
                Proxies[name] = display;
            }
            var groups = ((JArray)root["proxy-groups"] ?? new JArray()).Cast<JObject>().ToArray();
            foreach (var g in groups)
            {
                var name = (string)g["name"];
                if (string.IsNullOrEmpty(name)) throw new ConfigException("proxy group: missing name");
                // Only select groups are accepted; Mihomo's url-test, fallback, load-balance and
                // relay groups fail here.
                if ((string)g["type"] != "select") throw new ConfigException("proxy group " + name + ": unsupported type " + (string)g["type"]);
                if (Builtin.Contains(name) || Proxies.ContainsKey(name) || Groups.ContainsKey(name)) throw new ConfigException("proxy group " + name + ": the duplicate name");
                var all = ((JArray)g["proxies"] ?? new JArray()).Values<string>().ToArray();
                if (all.Length == 0) throw new ConfigException("proxy group " + name + ": `use` or `proxies` missing");
                Groups[name] = new Group { Name = name, All = all, Now = all[0] };
            }
            foreach (var group in Groups.Values)
                foreach (var member in group.All)
                    if (!Known(member)) throw new ConfigException("proxy group " + group.Name + ": '" + member + "' not found");
            // A group reached again while walking its own members is a loop.
            var done = new HashSet<string>();
            Action<string, HashSet<string>> visit = null;
            visit = (name, path) =>
            {
                Group group;
                if (done.Contains(name) || !Groups.TryGetValue(name, out group)) return;
                if (!path.Add(name)) throw new ConfigException("loop is detected in ProxyGroup, please check following ProxyGroups: [" + string.Join(" ", path) + "]");
                foreach (var member in group.All) visit(member, path);
                path.Remove(name); done.Add(name);
            };
            foreach (var name in Groups.Keys.ToArray()) visit(name, new HashSet<string>());
            // Mihomo adds GLOBAL (everything, DIRECT first) unless the configuration defines it.
            if (!Groups.ContainsKey("GLOBAL"))
            {
                var all = new[] { "DIRECT", "REJECT" }.Concat(Proxies.Keys).Concat(Groups.Keys).ToArray();
                Groups["GLOBAL"] = new Group { Name = "GLOBAL", All = all, Now = all[0] };
            }
            var rules = (JArray)root["rules"] ?? new JArray();
            for (int i = 0; i < rules.Count; i++) Rules.Add(ParseRule(i, (string)rules[i]));
        }

        internal bool Known(string name) { return Builtin.Contains(name) || Proxies.ContainsKey(name) || Groups.ContainsKey(name); }

        Rule ParseRule(int index, string line)
        {
            var parts = (line ?? "").Split(',').Select(p => p.Trim()).ToArray();
            // Only MATCH, DOMAIN, DOMAIN-SUFFIX, DOMAIN-KEYWORD, IP-CIDR and IP-CIDR6 rules parse
            // here, and any field after the target, such as no-resolve, is ignored; Mihomo also
            // has types such as GEOIP, GEOSITE, DST-PORT and PROCESS-NAME, which fail here as
            // unsupported.
            var rule = new Rule { Kind = parts[0].ToUpperInvariant() };
            Func<string, ConfigException> error = reason => new ConfigException("rules[" + index + "] [" + line + "] error: " + reason);
            if (rule.Kind == "MATCH") { if (parts.Length < 2) throw error("format invalid"); rule.Payload = ""; rule.Target = parts[1]; }
            else
            {
                if (parts.Length < 3) throw error("format invalid");
                rule.Payload = parts[1].ToLowerInvariant(); rule.Target = parts[2];
                if (rule.Kind == "IP-CIDR" || rule.Kind == "IP-CIDR6")
                {
                    var cidr = rule.Payload.Split('/'); IPAddress address; int prefix;
                    if (cidr.Length != 2 || !IPAddress.TryParse(cidr[0], out address) || !int.TryParse(cidr[1], out prefix) || prefix < 0 ||
                        prefix > (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128))
                        throw error("invalid ip cidr " + rule.Payload);
                    // Reported, like Mihomo's prefix, as the masked network address.
                    rule.Network = new IPAddress(Mask(address.GetAddressBytes(), prefix)); rule.Prefix = prefix;
                    rule.Payload = rule.Network + "/" + prefix;
                }
                else if (rule.Kind != "DOMAIN" && rule.Kind != "DOMAIN-SUFFIX" && rule.Kind != "DOMAIN-KEYWORD") throw error("unsupported rule type " + parts[0]);
            }
            if (!Known(rule.Target)) throw error("proxy [" + rule.Target + "] not found");
            return rule;
        }

        internal static byte[] Mask(byte[] bytes, int prefix)
        {
            for (int i = 0; i < bytes.Length; i++) bytes[i] &= (byte)(0xFF << (8 - Math.Max(0, Math.Min(8, prefix - i * 8))));
            return bytes;
        }

        internal static IPEndPoint Endpoint(string address)
        {
            int colon = address.LastIndexOf(':'); IPAddress ip; int port;
            var host = colon < 0 ? "" : address.Substring(0, colon).Trim('[', ']');
            if (colon < 0 || !int.TryParse(address.Substring(colon + 1), out port) || port < 1 || port > 65535)
                throw new ConfigException("invalid address " + address);
            if (host == "" || host == "*") ip = IPAddress.Any;
            else if (host == "localhost") ip = IPAddress.Loopback;
            else if (!IPAddress.TryParse(host, out ip)) throw new ConfigException("invalid address " + address);
            return new IPEndPoint(ip, port);
        }
    }
}
