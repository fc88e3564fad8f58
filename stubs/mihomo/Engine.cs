// Stand-in for the Mihomo proxy core: the running part (mixed port, routing, tracked connections and
// the external-controller API). See Program.cs and README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mihomo
{
    sealed class Engine
    {
        readonly string file;
        volatile Config config;
        volatile string mode;
        TcpListener mixed;
        readonly ConcurrentDictionary<string, Tracked> connections = new ConcurrentDictionary<string, Tracked>();
        /// <summary>Resolved names until a flush; ipv6 off keeps IPv4 answers only, as Mihomo's resolver does.</summary>
        readonly ConcurrentDictionary<string, IPAddress[]> dns = new ConcurrentDictionary<string, IPAddress[]>();
        long uploadTotal, downloadTotal;

        internal Engine(Config config, string file) { this.config = config; this.file = file; mode = config.Mode; Log.Threshold = Log.Rank(config.LogLevel); }

        internal void Start()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Log.Write("info", "Start initial configuration in progress");
            if (config.Tun) Log.Write("error", "Start TUN listening error: TUN is not available in this stand-in");
            StartMixed(config);
            Log.Write("info", "Initial configuration complete, total time: " + clock.ElapsedMilliseconds + "ms");
            if (config.Controller == "") return;
            var endpoint = Config.Endpoint(config.Controller);
            var api = Listen(endpoint, "External controller listen error");
            if (api == null) return;
            Log.Write("info", "RESTful API listening at: " + Text(endpoint));
            Accept(api, client => ServeApi(client));
        }

        void StartMixed(Config next)
        {
            if (mixed != null) { mixed.Stop(); mixed = null; }
            if (next.MixedPort == 0) return;
            var endpoint = new IPEndPoint(IPAddress.Parse(next.Listen), next.MixedPort);
            mixed = Listen(endpoint, "Start Mixed(http+socks) server error");
            if (mixed == null) return;
            Log.Write("info", "Mixed(http+socks) proxy listening at: " + Text(endpoint));
            Accept(mixed, client => ServeMixed(client));
        }

        static string Text(IPEndPoint endpoint) { return endpoint.Address + ":" + endpoint.Port; }

        /// <summary>A bind failure is logged in Go's words, which StartupBudget looks for; the core keeps running.</summary>
        static TcpListener Listen(IPEndPoint endpoint, string failure)
        {
            // No ReuseAddress: Mono sets SO_REUSEPORT with it, which would let two cores share a port.
            var listener = new TcpListener(endpoint);
            try { listener.Start(512); return listener; }
            catch (SocketException e)
            {
                Log.Write("error", failure + ": listen tcp " + Text(endpoint) + ": bind: " +
                    (e.SocketErrorCode == SocketError.AddressAlreadyInUse ? "address already in use" : e.SocketErrorCode == SocketError.AccessDenied ? "permission denied" : e.Message));
                return null;
            }
        }

        static void Accept(TcpListener listener, Func<TcpClient, Task> serve)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                    var ignored = Task.Run(async () => { try { await serve(client); } catch (Exception) { } finally { client.Close(); } });
                }
            });
        }

        /// <summary>Reads up to the blank line, byte by byte so that nothing after it is taken. Null at a clean end.</summary>
        static async Task<string> ReadHead(Stream stream, int first = -1)
        {
            var head = new List<byte>(); var one = new byte[1];
            if (first >= 0) head.Add((byte)first);
            while (!(head.Count >= 4 && head[head.Count - 1] == 10 && head[head.Count - 2] == 13 && head[head.Count - 3] == 10 && head[head.Count - 4] == 13))
            {
                if (await stream.ReadAsync(one, 0, 1) == 0) { if (head.Count == 0) return null; throw new IOException("truncated request"); }
                head.Add(one[0]);
                if (head.Count > 65536) throw new IOException("request head too large");
            }
            return Encoding.UTF8.GetString(head.ToArray());
        }

        static async Task ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = await stream.ReadAsync(buffer, read, count - read)) == 0) throw new IOException("unexpected end of stream");
        }

        // ---- Mixed port: HTTP CONNECT, plain HTTP proxy and SOCKS5 on one listener ----

        async Task ServeMixed(TcpClient client)
        {
            var stream = client.GetStream();
            var source = (IPEndPoint)client.Client.RemoteEndPoint;
            int first = stream.ReadByte();
            // Only a leading byte of 5 is handled as SOCKS5 here, so a SOCKS4 request falls
            // through to the HTTP parsing below; Mihomo's mixed port also accepts SOCKS4 clients.
            if (first == 5) { await Socks(client, stream, source); return; }
            if (first < 0) return;
            var head = await ReadHead(stream, first);
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var request = lines[0].Split(' ');
            if (request.Length != 3) return;
            if (request[0] == "CONNECT")
            {
                var target = Split(request[1], 443);
                if (target == null) return;
                // Mihomo answers the CONNECT before dialing; a refused route then just closes.
                var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                await stream.WriteAsync(established, 0, established.Length);
                await Tunnel(client, stream, source, target.Item1, target.Item2, "HTTPS", null);
                return;
            }
            Uri uri;
            if (!Uri.TryCreate(request[1], UriKind.Absolute, out uri) || uri.Scheme != "http")
            {
                var bad = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                await stream.WriteAsync(bad, 0, bad.Length);
                return;
            }
            // The request goes upstream in origin form without the proxy's hop-by-hop headers; one
            // request per connection, so the upstream is asked to close after answering.
            var forward = new StringBuilder(request[0] + " " + uri.PathAndQuery + " " + request[2] + "\r\n");
            foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
            {
                var name = line.Split(':')[0].Trim().ToLowerInvariant();
                if (name != "proxy-connection" && name != "proxy-authorization" && name != "connection" && name != "keep-alive") forward.Append(line + "\r\n");
            }
            forward.Append("Connection: close\r\n\r\n");
            await Tunnel(client, stream, source, uri.IdnHost.Trim('[', ']'), uri.Port, "HTTP", Encoding.UTF8.GetBytes(forward.ToString()));
        }

        static Tuple<string, int> Split(string authority, int fallback)
        {
            Uri uri;
            if (!Uri.TryCreate("http://" + authority, UriKind.Absolute, out uri)) return null;
            return Tuple.Create(uri.IdnHost.Trim('[', ']'), authority.EndsWith("]") || !authority.Contains(":") ? fallback : uri.Port);
        }

        async Task Socks(TcpClient client, NetworkStream stream, IPEndPoint source)
        {
            var buffer = new byte[262];
            await ReadExactly(stream, buffer, 1);
            await ReadExactly(stream, buffer, buffer[0]);
            await stream.WriteAsync(new byte[] { 5, 0 }, 0, 2);
            await ReadExactly(stream, buffer, 4);
            byte command = buffer[1], kind = buffer[3];
            string host;
            if (kind == 1 || kind == 4) { await ReadExactly(stream, buffer, kind == 1 ? 4 : 16); host = new IPAddress(buffer.Take(kind == 1 ? 4 : 16).ToArray()).ToString(); }
            else if (kind == 3) { await ReadExactly(stream, buffer, 1); int length = buffer[0]; await ReadExactly(stream, buffer, length); host = Encoding.ASCII.GetString(buffer, 0, length); }
            else return;
            await ReadExactly(stream, buffer, 2);
            int port = buffer[0] << 8 | buffer[1];
            // Only CONNECT; UDP ASSOCIATE and BIND are answered "command not supported".
            var reply = new byte[] { 5, (byte)(command == 1 ? 0 : 7), 0, 1, 0, 0, 0, 0, 0, 0 };
            await stream.WriteAsync(reply, 0, reply.Length);
            // Mihomo relays UDP ASSOCIATE on the mixed port; in this stub only CONNECT leads to a
            // tunnel.
            if (command == 1) await Tunnel(client, stream, source, host, port, "Socks5", null);
        }

        // ---- Routing ----

        sealed class Route { internal string[] Chain; internal Rule Rule; internal string Via; }

        /// <summary>The outbound name, then each group's selection down to a node or built-in, innermost first.</summary>
        string[] Chain(Config current, string name)
        {
            var chain = new List<string> { name };
            Group group;
            while (current.Groups.TryGetValue(name, out group)) chain.Insert(0, name = group.Now);
            return chain.ToArray();
        }

        Route Decide(Config current, string host, Func<IPAddress> address)
        {
            var now = mode;
            if (now == "direct") return new Route { Chain = new[] { "DIRECT" }, Via = "DIRECT" };
            if (now == "global") return new Route { Chain = Chain(current, "GLOBAL"), Via = "GLOBAL" };
            IPAddress literal;
            var domain = IPAddress.TryParse(host, out literal) ? null : host.ToLowerInvariant();
            foreach (var rule in current.Rules)
                if (rule.Matches(domain, address)) return new Route { Chain = Chain(current, rule.Target), Rule = rule, Via = rule.Target };
            // Mihomo's fallback when no rule matches.
            return new Route { Chain = new[] { "DIRECT" }, Via = "DIRECT" };
        }

        /// <summary>Empty when the name does not resolve; a failure is not cached.</summary>
        IPAddress[] Resolve(string host, bool ipv6)
        {
            IPAddress literal; IPAddress[] found;
            if (IPAddress.TryParse(host, out literal)) return new[] { literal };
            if (dns.TryGetValue(host.ToLowerInvariant(), out found)) return found;
            // In this stub, names go through the system resolver and stay cached until
            // /cache/dns/flush, whatever their record TTL; Mihomo uses its own resolver and lets
            // cached answers expire with their TTL.
            try { found = Dns.GetHostAddresses(host).Where(a => ipv6 || a.AddressFamily == AddressFamily.InterNetwork).ToArray(); }
            catch (Exception e) when (e is SocketException || e is ArgumentException) { return new IPAddress[0]; }
            return found.Length == 0 ? found : dns[host.ToLowerInvariant()] = found;
        }

        /// <summary>
        /// Routes one TCP connection, dials the target directly unless the route ends in REJECT, and
        /// relays both ways, logging the outcome in Mihomo's traffic-line format.
        /// </summary>
        async Task Tunnel(TcpClient client, Stream stream, IPEndPoint source, string host, int port, string type, byte[] prelude)
        {
            var current = config;
            bool resolved = false; IPAddress[] addresses = null;
            // IP rules resolve a domain once, only when reached; a failed lookup matches no IP rule.
            Func<IPAddress> address = () =>
            {
                if (!resolved) { resolved = true; addresses = Resolve(host, current.Ipv6); }
                return addresses.FirstOrDefault();
            };
            var route = Decide(current, host, address);
            var target = (host.Contains(":") ? "[" + host + "]" : host) + ":" + port;
            var from = source.Address + ":" + source.Port;
            var match = route.Rule == null ? "" : "match " + route.Rule.ApiType + (route.Rule.Payload == "" ? "" : "(" + route.Rule.Payload + ")") + " ";
            var leaf = route.Chain[0];
            TcpClient upstream = null;
            if (!leaf.StartsWith("REJECT", StringComparison.Ordinal))
            {
                // Every route not ending in REJECT is dialed straight from this process, so a
                // chain that ends in a proxy node behaves like DIRECT; Mihomo sends such a
                // connection through the selected node.
                try { upstream = await Dial(host, port, current.Ipv6); }
                catch (DialException e)
                {
                    Log.Write("warning", "[TCP] dial " + route.Via + (route.Rule == null ? "" : " (match " + route.Rule.ApiType + "/" + route.Rule.Payload + ")") +
                        " " + from + " --> " + target + " error: " + e.Message);
                }
            }
            // Chains print as Mihomo's: the outermost name with the actual outbound in brackets.
            var chain = route.Chain.Length == 1 ? leaf : route.Chain[route.Chain.Length - 1] + "[" + leaf + "]";
            if (upstream != null || leaf.StartsWith("REJECT", StringComparison.Ordinal))
                Log.Write("info", "[TCP] " + from + " --> " + target + " " + (route.Rule == null ? "using " + route.Via : match + "using " + chain));
            if (upstream == null)
            {
                // A plain HTTP request gets an answer; a tunnel is just closed.
                var gateway = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                if (prelude != null) await stream.WriteAsync(gateway, 0, gateway.Length);
                return;
            }
            var tracked = new Tracked
            {
                Id = Guid.NewGuid().ToString(), Client = client, Upstream = upstream, Chain = route.Chain, Rule = route.Rule,
                Start = DateTimeOffset.UtcNow,
                Metadata = new JObject
                {
                    ["network"] = "tcp", ["type"] = type, ["sourceIP"] = source.Address.ToString(), ["sourcePort"] = source.Port.ToString(),
                    ["destinationIP"] = ((IPEndPoint)upstream.Client.RemoteEndPoint).Address.ToString(), ["destinationPort"] = port.ToString(),
                    ["host"] = IPAddress.TryParse(host, out _) ? "" : host
                }
            };
            connections[tracked.Id] = tracked;
            try
            {
                using (upstream)
                {
                    var remote = upstream.GetStream();
                    if (prelude != null) { await remote.WriteAsync(prelude, 0, prelude.Length); Interlocked.Add(ref tracked.Upload, prelude.Length); Interlocked.Add(ref uploadTotal, prelude.Length); }
                    await Task.WhenAll(Copy(stream, remote, upstream.Client, true, tracked), Copy(remote, stream, client.Client, false, tracked));
                }
            }
            finally { Tracked gone; connections.TryRemove(tracked.Id, out gone); }
        }

        sealed class DialException : Exception { internal DialException(string message) : base(message) { } }

        /// <summary>Mihomo's TCP dial: 5 s, errors in Go's words (MihomoLog classifies them).</summary>
        async Task<TcpClient> Dial(string host, int port, bool ipv6)
        {
            var addresses = Resolve(host, ipv6);
            if (addresses.Length == 0) throw new DialException("dns resolve failed: couldn't find ip");
            string error = null;
            foreach (var address in addresses)
            {
                var client = new TcpClient(address.AddressFamily);
                var where = "dial tcp " + (address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString()) + ":" + port + ": ";
                try
                {
                    var connect = client.ConnectAsync(address, port);
                    if (await Task.WhenAny(connect, Task.Delay(5000)) != connect)
                    {
                        error = where + "i/o timeout";
                        var observed = connect.ContinueWith(t => t.Exception);
                        client.Close();
                        continue;
                    }
                    await connect;
                    return client;
                }
                catch (SocketException e)
                {
                    client.Close();
                    error = where + "connect: " + (e.SocketErrorCode == SocketError.ConnectionRefused ? "connection refused"
                        : e.SocketErrorCode == SocketError.NetworkUnreachable ? "network is unreachable"
                        : e.SocketErrorCode == SocketError.HostUnreachable ? "no route to host" : e.Message.ToLowerInvariant());
                }
            }
            throw new DialException(error);
        }

        async Task Copy(Stream from, Stream to, Socket target, bool upload, Tracked tracked)
        {
            var buffer = new byte[32768];
            try
            {
                for (int read; (read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0;)
                {
                    await to.WriteAsync(buffer, 0, read);
                    Interlocked.Add(ref upload ? ref tracked.Upload : ref tracked.Download, read);
                    Interlocked.Add(ref upload ? ref uploadTotal : ref downloadTotal, read);
                }
                // Half-close, so the other side sees the end while its answer may still come back.
                target.Shutdown(SocketShutdown.Send);
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { tracked.Close(); }
        }

        sealed class Tracked
        {
            internal string Id; internal TcpClient Client, Upstream; internal string[] Chain; internal Rule Rule;
            internal DateTimeOffset Start; internal JObject Metadata; internal long Upload, Download;
            internal void Close() { Client.Close(); Upstream.Close(); }
            internal JObject Json()
            {
                return new JObject
                {
                    ["id"] = Id, ["metadata"] = Metadata, ["upload"] = Interlocked.Read(ref Upload), ["download"] = Interlocked.Read(ref Download),
                    ["start"] = Start.ToString("o"), ["chains"] = new JArray(Chain), ["rule"] = Rule == null ? "" : Rule.ApiType,
                    ["rulePayload"] = Rule == null ? "" : Rule.Payload
                };
            }
        }

        // ---- External controller (the parts of Mihomo's REST API the client calls) ----

        async Task ServeApi(TcpClient client)
        {
            var stream = client.GetStream();
            while (true)
            {
                var head = await ReadHead(stream);
                if (head == null) return;
                var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var request = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
                string value;
                if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    var proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    await stream.WriteAsync(proceed, 0, proceed.Length);
                }
                int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
                var body = new byte[length];
                await ReadExactly(stream, body, length);
                int status; JObject reply;
                try { reply = Handle(request[0], request.Length > 1 ? request[1] : "/", headers, Encoding.UTF8.GetString(body), out status); }
                catch (JsonException) { status = 400; reply = new JObject { ["message"] = "Body invalid" }; }
                var content = reply == null ? new byte[0] : Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                bool close = request.Length < 3 || request[2] == "HTTP/1.0" || (headers.TryGetValue("Connection", out value) && value.Equals("close", StringComparison.OrdinalIgnoreCase));
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + Reason(status) + "\r\n" +
                    (reply == null ? "" : "Content-Type: application/json; charset=utf-8\r\n") + "Content-Length: " + content.Length + "\r\n" +
                    (close ? "Connection: close\r\n" : "") + "\r\n");
                // One write: head and body in separate segments would wait on delayed ACKs.
                var message = response.Concat(content).ToArray();
                await stream.WriteAsync(message, 0, message.Length);
                if (close) return;
            }
        }

        static string Reason(int status)
        {
            switch (status) { case 200: return "OK"; case 204: return "No Content"; case 400: return "Bad Request"; case 401: return "Unauthorized"; case 404: return "Not Found"; default: return "Method Not Allowed"; }
        }

        static JObject Message(string text) { return new JObject { ["message"] = text }; }

        /// <summary>One API call; null means 204 No Content, as Mihomo answers a successful change.</summary>
        JObject Handle(string method, string target, Dictionary<string, string> headers, string body, out int status)
        {
            var current = config;
            string authorization;
            status = 401;
            if (current.Secret != "" && (!headers.TryGetValue("Authorization", out authorization) || authorization != "Bearer " + current.Secret))
                return Message("Unauthorized");
            var path = target.Split('?')[0].TrimEnd('/');
            var segments = path.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            status = 200;
            var resource = segments.Length == 0 ? "" : segments[0];
            // In this stub, port and socks-port always read 0 and tun.enable always reads false,
            // since only a mixed listener exists; Mihomo reports the configured values.
            if (path == "/configs" && method == "GET")
                return new JObject
                {
                    ["port"] = 0, ["socks-port"] = 0, ["mixed-port"] = current.MixedPort, ["allow-lan"] = current.AllowLan, ["bind-address"] = current.Listen,
                    ["mode"] = mode, ["log-level"] = current.LogLevel, ["ipv6"] = current.Ipv6, ["tun"] = new JObject { ["enable"] = false }
                };
            // In this stub, only mode and log-level are applied and any other key in the body is
            // ignored; Mihomo's PATCH also changes other settings, such as ports and allow-lan.
            if (path == "/configs" && method == "PATCH")
            {
                var change = JObject.Parse(body);
                var next = ((string)change["mode"])?.ToLowerInvariant();
                var level = (string)change["log-level"];
                if (next != null && next != "rule" && next != "global" && next != "direct") { status = 400; return Message("Body invalid"); }
                try { if (level != null) Log.Threshold = Log.Rank(level); }
                catch (ConfigException) { status = 400; return Message("Body invalid"); }
                if (next != null) mode = next;
                status = 204; return null;
            }
            if (path == "/configs" && method == "PUT")
            {
                var change = JObject.Parse(body);
                try
                {
                    var payload = (string)change["payload"];
                    var from = (string)change["path"];
                    var next = !string.IsNullOrEmpty(payload) ? Config.Parse(payload) : Config.Load(string.IsNullOrEmpty(from) ? file : from);
                    Apply(next);
                }
                catch (ConfigException e) { status = 400; return Message(e.Message); }
                status = 204; return null;
            }
            if (resource == "proxies" && segments.Length == 2)
            {
                var name = segments[1];
                Group group;
                current.Groups.TryGetValue(name, out group);
                if (method == "GET")
                {
                    // In this stub, every group reports type Selector and an empty history; Mihomo
                    // reports each group's real type, such as URLTest or Fallback, along with its
                    // delay history.
                    if (group != null) return new JObject { ["name"] = name, ["type"] = "Selector", ["now"] = group.Now, ["all"] = new JArray(group.All), ["history"] = new JArray(), ["udp"] = true };
                    string type;
                    if (current.Proxies.TryGetValue(name, out type)) return new JObject { ["name"] = name, ["type"] = type, ["history"] = new JArray(), ["udp"] = true };
                    if (current.Known(name)) return new JObject { ["name"] = name, ["type"] = name == "DIRECT" ? "Direct" : name == "REJECT" ? "Reject" : "RejectDrop", ["history"] = new JArray(), ["udp"] = true };
                    status = 404; return Message("resource not found");
                }
                if (method == "PUT")
                {
                    if (!current.Known(name)) { status = 404; return Message("resource not found"); }
                    if (group == null) { status = 400; return Message("Must be a Selector"); }
                    var selection = (string)JObject.Parse(body)["name"];
                    if (!group.All.Contains(selection)) { status = 400; return Message("Selector update error: proxy not exist"); }
                    group.Now = selection;
                    status = 204; return null;
                }
            }
            if (path == "/rules" && method == "GET")
                return new JObject
                {
                    ["rules"] = new JArray(current.Rules.Select((r, i) => new JObject { ["index"] = i, ["type"] = r.ApiType, ["payload"] = r.Payload, ["proxy"] = r.Target, ["size"] = -1 }))
                };
            if (resource == "connections" && method == "GET" && segments.Length == 1)
                return new JObject
                {
                    ["downloadTotal"] = Interlocked.Read(ref downloadTotal), ["uploadTotal"] = Interlocked.Read(ref uploadTotal),
                    ["connections"] = new JArray(connections.Values.Select(c => c.Json())), ["memory"] = GC.GetTotalMemory(false)
                };
            if (resource == "connections" && method == "DELETE")
            {
                Tracked one;
                if (segments.Length == 1) foreach (var c in connections.Values) c.Close();
                else if (connections.TryGetValue(segments[1], out one)) one.Close();
                status = 204; return null;
            }
            if (path == "/cache/dns/flush" && method == "POST") { dns.Clear(); status = 204; return null; }
            status = 404;
            return Message("resource not found");
        }

        /// <summary>
        /// A reload: new proxies, groups (selections back at their first entry), rules and mode; the
        /// mixed listener is reopened only if its address changed. Open connections are kept.
        /// </summary>
        void Apply(Config next)
        {
            var previous = config;
            config = next; mode = next.Mode;
            Log.Threshold = Log.Rank(next.LogLevel);
            if (next.MixedPort != previous.MixedPort || next.Listen != previous.Listen) StartMixed(next);
        }
    }
}
