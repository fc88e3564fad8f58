/*
 * Builds the JSON configuration for a rule-based proxy core from a node, a connection mode, a rule
 * set and custom entries. Build produces a one-node configuration, and BuildPool and
 * BuildPersistent call it and then replace its proxies and groups with one entry per distinct node
 * Id. SetActiveConfiguration later edits a configuration made by BuildPersistent to pick a node
 * and switch to rule mode. RoutingKey and ConfigurationKey hash sorted, deduplicated inputs, so
 * the same rules and nodes give the same key whatever their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    public static class CoreConfig
    {
        /// <summary>
        /// The node's proxy is cloned and renamed, so the caller's node object keeps its own name.
        /// </summary>
        public static JObject Build(Node node, ConnectionMode mode, RuleSet rules, string[] custom, int port)
        {
            var p = (JObject)node.Proxy.DeepClone();
            p["name"] = "QuarirelNode";
            var rule = new JArray();
            var policy = new JObject();
            // The fallback resolver list keeps the two fixed servers first, then rules.DnsBackup,
            // then two more fixed servers. Distinct keeps the first copy of each entry, so order
            // holds after duplicates are dropped.
            var backupNameservers = new JArray(new[] { "https://dns.alidns.com/dns-query", "https://doh.pub/dns-query" }.Concat(rules.DnsBackup)
                .Concat(new[] { "https://1.1.1.1/dns-query", "https://8.8.8.8/dns-query" })
                .Distinct(StringComparer.Ordinal));
            // The "#Quarirel" suffix sends these lookups through the Quarirel group.
            var proxyNameservers = new JArray("https://1.1.1.1/dns-query#Quarirel");
            // Only Automatic mode splits traffic. Every other mode sends everything to the
            // Quarirel group through a single MATCH rule.
            if (mode == ConnectionMode.Automatic)
            {
                // Entries are normalised by Validation.LocalRule before they are deduplicated, so
                // entries that normalise to the same text count once.
                var clean = custom.Select(Validation.LocalRule).Distinct().ToArray();
                // An entry with no "/" that does not parse as an IP address is treated as a
                // domain. Everything else is treated as an address or CIDR.
                var customDomainSet = new HashSet<string>(clean.Where(entry =>
                    !entry.Contains("/") && !System.Net.IPAddress.TryParse(entry, out _)), StringComparer.Ordinal);
                foreach (var d in customDomainSet)
                {
                    rule.Add("DOMAIN-SUFFIX," + d + ",Quarirel");
                    policy["+." + d] = proxyNameservers.DeepClone();
                }
                foreach (var r in clean.Where(entry => !customDomainSet.Contains(entry)))
                {
                    var cidr = r.Contains("/") ? r : r + (r.Contains(":") ? "/128" : "/32");
                    rule.Add((cidr.Contains(":") ? "IP-CIDR6," : "IP-CIDR,") + cidr + ",Quarirel");
                }
                // This set is used later to skip proxy domains that fall under a direct domain.
                var directDomainSet = new HashSet<string>(rules.DirectDomains, StringComparer.Ordinal);
                foreach (var d in rules.DirectDomains)
                {
                    rule.Add("DOMAIN-SUFFIX," + d + ",DIRECT");
                    // A direct domain under a custom domain keeps the proxy DNS policy written
                    // earlier for that custom domain, and does not get the fallback resolvers.
                    if (!Validation.UnderAnySuffix(d, customDomainSet))
                        policy["+." + d] = backupNameservers.DeepClone();
                }
                // A fixed list of loopback, private, link-local and multicast ranges is merged
                // with rules.DirectCidrs and deduplicated, and each range becomes a DIRECT rule.
                foreach (var c in new[]{"0.0.0.0/8","10.0.0.0/8","100.64.0.0/10","127.0.0.0/8","169.254.0.0/16","172.16.0.0/12","192.168.0.0/16",
                                 "224.0.0.0/4","::/128","::1/128","fc00::/7","fe80::/10","ff00::/8"}
                          .Concat(rules.DirectCidrs).Distinct())
                    rule.Add((c.Contains(":") ? "IP-CIDR6," : "IP-CIDR,") + c + ",DIRECT");
                foreach (var d in rules.ProxyDomains.Distinct())
                    if (!Validation.UnderAnySuffix(d, directDomainSet))
                    {
                        rule.Add("DOMAIN-SUFFIX," + d + ",Quarirel");
                        policy["+." + d] = proxyNameservers.DeepClone();
                    }
                // The catch-all comes after all specific rules, so unmatched traffic goes direct
                // in Automatic mode.
                rule.Add("MATCH,DIRECT");
            }
            else rule.Add("MATCH,Quarirel");
            // The listener binds only to loopback with LAN access off, and the selector group
            // holds only the single node.
            var config = new JObject{
                ["mixed-port"]=port,["bind-address"]="127.0.0.1",["allow-lan"]=false,["mode"]="rule",["log-level"]="info",["ipv6"]=false,
                ["profile"]=new JObject{["store-selected"]=false,["store-fake-ip"]=false},
                ["proxies"]=new JArray(p),["proxy-groups"]=new JArray(new JObject{["name"]="Quarirel",["type"]="select",["proxies"]=new JArray("QuarirelNode")}),["rules"]=rule,
                ["dns"]=new JObject{
                    ["enable"]=true,["ipv6"]=false,["enhanced-mode"]="redir-host",["use-hosts"]=true,
                    ["default-nameserver"]=new JArray(new[]{ "223.5.5.5", "119.29.29.29" }.Concat(rules.DnsBackup)),
                    ["proxy-server-nameserver"]=backupNameservers.DeepClone(),
                    // Outside automatic mode, queries without an explicit policy are resolved through the proxy.
                    ["nameserver"] = mode != ConnectionMode.Automatic ? proxyNameservers.DeepClone() : backupNameservers.DeepClone(),
                    ["nameserver-policy"]=policy },
                ["tun"]=new JObject{["enable"]=false}
            };
            // Tun mode turns IPv6 on, switches DNS to fake-ip and adds a tun device that hijacks
            // DNS on port 53.
            if(mode==ConnectionMode.Tun){ config["ipv6"]=true; config["dns"]["enhanced-mode"]="fake-ip"; config["dns"]["fake-ip-range"]="198.18.0.1/16";
                config["tun"]=new JObject{["enable"]=true,["device"]="QuarirelTun",["stack"]="gvisor",["auto-route"]=true,["auto-detect-interface"]=true,
                    ["strict-route"]=true,["dns-hijack"]=new JArray("any:53"),["inet6-address"]=new JArray("fdfe:dcba:9876::1/126"),["mtu"]=1500}; }
            return config;
        }

        /// <summary>
        /// Names differ only by node Id, so two nodes with the same Id get the same proxy name.
        /// </summary>
        internal static string ProxyName(Node node) { return "QuarirelNode-" + node.Id; }

        internal static JObject BuildPool(Node selected, ConnectionMode mode, RuleSet rules, string[] custom,
            int port, IEnumerable<Node> nodes, int apiPort, string secret)
        {
            var config = Build(selected, mode, rules, custom, port);
            // The selected node is placed first, and duplicates are removed by Id keeping the
            // first, so the selected node wins over a same-Id entry in nodes.
            var pool = new[] { selected }.Concat(nodes ?? new Node[0]).GroupBy(n => n.Id).Select(g => g.First()).ToArray();
            config["proxies"] = new JArray(pool.Select(n => { var p = (JObject)n.Proxy.DeepClone();
                p["name"] = ProxyName(n); return p; }));
            // Index 0 is the single "Quarirel" group created by Build.
            config["proxy-groups"][0]["proxies"] = new JArray(pool.Select(ProxyName));
            config["external-controller"] = "127.0.0.1:" + apiPort.ToString();
            config["secret"] = secret;
            return config;
        }

        /// <summary>
        /// An empty or null node list still yields a valid configuration: Build gets a placeholder
        /// node with an empty proxy, and the proxies array ends up empty.
        /// </summary>
        internal static JObject BuildPersistent(RuleSet rules, string[] custom, IEnumerable<Node> nodes,
            int port, int apiPort, string secret)
        {
            var pool = (nodes ?? new Node[0]).GroupBy(n => n.Id).Select(g => g.First()).ToArray();
            var first = pool.FirstOrDefault() ?? new Node { Proxy = new JObject() };
            var config = Build(first, ConnectionMode.Automatic, rules, custom, port);
            config["proxies"] = new JArray(pool.Select(n => { var p = (JObject)n.Proxy.DeepClone();
                p["name"] = ProxyName(n); return p; }));
            // REJECT comes first in each selector, so until SetActiveConfiguration reorders the
            // groups nothing leaves through a real node.
            config["proxy-groups"] = new JArray(new object[]{
                new JObject{["name"]="Quarirel",["type"]="select",["proxies"]=new JArray(new[]{"REJECT"}.Concat(pool.Select(ProxyName)))},
                new JObject{["name"]="QuarirelDns",["type"]="select",["proxies"]=new JArray("REJECT","DIRECT","Quarirel")},
                new JObject{["name"]="GLOBAL",["type"]="select",["proxies"]=new JArray("REJECT","Quarirel")}});
            var dns = (JObject)config["dns"];
            // Every default nameserver is routed through the QuarirelDns selector by appending its
            // suffix.
            var original = ((JArray)dns["nameserver"]).Values<string>().ToArray();
            dns["nameserver"] = new JArray(original.Select(s => s + "#QuarirelDns"));
            // Policies without an explicit outbound use the Reject/Direct/Proxy DNS group.
            foreach (var p in ((JObject)dns["nameserver-policy"]).Properties().ToArray())
                if (((JArray)p.Value).Values<string>().All(s => !s.Contains("#")))
                    p.Value = new JArray(((JArray)p.Value).Values<string>().Select(s => s + "#QuarirelDns"));
            // Global mode together with the REJECT-first GLOBAL group blocks traffic until
            // SetActiveConfiguration sets rule mode.
            config["mode"] = "global";
            config["external-controller"] = "127.0.0.1:" + apiPort.ToString();
            config["secret"] = secret;
            return config;
        }

        /// <summary>
        /// The domain and CIDR lists are sorted so their order does not change the hash. DnsBackup
        /// is left in its given order, which matches its order in the resolver lists.
        /// </summary>
        internal static string RoutingKey(RuleSet rules)
        {
            return Validation.Hash(new JObject{
                ["proxy"]=new JArray(rules.ProxyDomains.Distinct().OrderBy(s => s, StringComparer.Ordinal)),
                ["direct"]=new JArray(rules.DirectDomains.Distinct().OrderBy(s => s, StringComparer.Ordinal)),
                ["cidrs"]=new JArray(rules.DirectCidrs.Distinct().OrderBy(s => s, StringComparer.Ordinal)),
                ["dnsBackup"]=new JArray(rules.DnsBackup) }.ToString(Formatting.None));
        }
        /// <summary>
        /// Custom entries get the same LocalRule normalisation as in Build, so entries that
        /// normalise alike hash alike.
        /// </summary>
        internal static string ConfigurationKey(string routingKey, string[] custom, IEnumerable<Node> pool)
        {
            return Validation.Hash(new JObject{["routing"]=routingKey,
                ["custom"]=new JArray(custom.Select(Validation.LocalRule).Distinct().OrderBy(s => s, StringComparer.Ordinal)),
                ["nodes"]=new JArray(pool.Select(n => n.Id).Distinct().OrderBy(s => s, StringComparer.Ordinal))}.ToString(Formatting.None));
        }

        /// <summary>
        /// This needs the Quarirel, GLOBAL and QuarirelDns groups that BuildPersistent creates. A
        /// missing group fails at the dictionary lookup, and duplicate group names fail in
        /// ToDictionary.
        /// </summary>
        internal static void SetActiveConfiguration(JObject config, Node selected)
        {
            var name = ProxyName(selected);
            var groups = ((JArray)config["proxy-groups"]).OfType<JObject>().ToDictionary(g => (string)g["name"]);
            // The chosen node moves to the front of the Quarirel list and its other entries keep
            // their order.
            groups["Quarirel"]["proxies"] = new JArray(new[] { name }.Concat(
                ((JArray)groups["Quarirel"]["proxies"]).Values<string>().Where(s => s != name)));
            groups["GLOBAL"]["proxies"] = new JArray("Quarirel", "REJECT");
            // DIRECT stays first for the DNS selector; REJECT is the last resort.
            groups["QuarirelDns"]["proxies"] = new JArray("DIRECT", "Quarirel", "REJECT");
            // Rule mode replaces the global mode that BuildPersistent set.
            config["mode"] = "rule";
        }
    }

    public sealed class ProxyOwnership
    {
        public ProxySnapshot Before;
        public string OwnedServer;
        public int Pid;
        public long Started;
        public string Id;
    }
}
