/*
 * Turns a subscription body into proxy nodes for vless, hysteria2 and anytls links. The body is
 * decoded as base64 when it contains no "://", then split into lines, and each line is parsed on
 * its own. Lines that fail with format, argument or overflow errors are counted as skipped, a
 * repeated Id keeps only the first node, and an empty result throws. Parse validates the URI and
 * its per-protocol query parameters and builds the Proxy JSON, throwing FormatException on
 * anything unsupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    public static class NodeParser
    {
        public static List<Node> Subscription(byte[] body, out int skipped)
        {
            // The byte-order mark is stripped after the whitespace trim.
            var text = Validation.Utf8.GetString(body).Trim().TrimStart('\uFEFF');
            if (!text.Contains("://")) text = Validation.Utf8.GetString(Base64(text));
            var result = new List<Node>(); skipped = 0; var identifiers = new HashSet<string>();
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Only these three exception types mark a line as skipped; any other exception
                // aborts the whole subscription.
                try { var node = Parse(line.Trim()); if (identifiers.Add(node.Id)) result.Add(node); } catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException) { skipped++; }
            }
            // Thrown even when lines were skipped, so callers can tell an unusable list from an
            // empty one.
            if (result.Count == 0) throw new FormatException("订阅没有可用的 VLESS、Hy2 或 AnyTLS 节点；这不表示无套餐");
            return result;
        }
        /// <summary>
        /// Accepts the URL-safe alphabet, embedded whitespace and missing padding, e.g. 22
        /// characters are padded with two '=' to 24.
        /// </summary>
        public static byte[] Base64(string text)
        {
            text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
        }
        public static Node Parse(string text)
        {
            // Rejects links with no host, a port outside 1–65535 (for these schemes a link with no
            // port has -1) or any path other than the root.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host) || uri.Port < 1 || uri.Port > 65535 || (uri.AbsolutePath != "/" && uri.AbsolutePath != "")) throw new FormatException("节点 URI 无效");
            // hysteria2 is folded into hy2 for Protocol, while the proxy type is written back as
            // hysteria2.
            var scheme = uri.Scheme.ToLowerInvariant(); if (scheme == "hysteria2") scheme = "hy2";
            if (scheme != "vless" && scheme != "hy2" && scheme != "anytls") throw new FormatException("不支持的节点协议");
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            // The unescaped user info is the credential: the UUID for vless, the password for the
            // others.
            var password = Uri.UnescapeDataString(uri.GetComponents(UriComponents.UserInfo, UriFormat.UriEscaped));
            if (password.Length == 0) throw new FormatException("节点缺少认证信息");
            var name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
            // Unnamed nodes fall back to host:port, and names are capped at 300 characters.
            if (string.IsNullOrWhiteSpace(name)) name = uri.Host + ":" + uri.Port;
            if (name.Length > 300) name = name.Substring(0, 300);
            // Brackets are trimmed so IPv6 servers are stored bare.
            var p = new JObject { ["name"] = "QuarirelNode", ["type"] = scheme == "hy2" ? "hysteria2" : scheme, ["server"] = uri.IdnHost.Trim('[', ']'), ["port"] = uri.Port };
            var sni = query["sni"] ?? query["peer"] ?? query["servername"];
            // Unrecognised values throw, so a node with a malformed flag is skipped rather than
            // guessed.
            var insecure = Flag(query["insecure"] ?? query["allowInsecure"] ?? query["skip-cert-verify"]);
            if (scheme == "vless")
            {
                // The UUID is rewritten in the canonical lowercase hyphenated form.
                if (!Guid.TryParse(password, out var uuid)) throw new FormatException("VLESS UUID 无效");
                p["uuid"] = uuid.ToString(); p["udp"] = true;
                var encryption = query["encryption"]; if (!string.IsNullOrEmpty(encryption) && encryption != "none") p["encryption"] = encryption;
                var security = query["security"] ?? "none"; if (security != "none" && security != "tls" && security != "reality") throw new FormatException("不支持的 VLESS security");
                p["tls"] = security != "none";
                // skip-cert-verify is set whether or not an SNI is present.
                if (!string.IsNullOrEmpty(sni)) p["servername"] = sni; p["skip-cert-verify"] = insecure;
                if (query["fp"] != null) p["client-fingerprint"] = query["fp"];
                if (query["alpn"] != null) p["alpn"] = new JArray(query["alpn"].Split(','));
                if (security == "reality")
                {
                    // pbk must decode to exactly 32 bytes.
                    var key = query["pbk"]; if (string.IsNullOrWhiteSpace(key) || Base64(key).Length != 32) throw new FormatException("REALITY 公钥无效");
                    // sid may be empty, or up to 16 hex digits of even length.
                    var shortId = query["sid"] ?? ""; if (shortId.Length > 16 || shortId.Length % 2 != 0 || shortId.Any(c => !Uri.IsHexDigit(c))) throw new FormatException("REALITY short-id 无效");
                    p["reality-opts"] = new JObject { ["public-key"] = key, ["short-id"] = shortId };
                    // A REALITY node with no fp gets the chrome fingerprint.
                    if (query["fp"] == null) p["client-fingerprint"] = "chrome";
                }
                // Only the vision flow is accepted, and it also sets xudp packet encoding.
                var flow = query["flow"]; if (!string.IsNullOrEmpty(flow)) { if (flow != "xtls-rprx-vision") throw new FormatException("不支持的 VLESS flow"); p["flow"] = flow; p["packet-encoding"] = "xudp"; }
                var transport = query["type"] ?? "tcp"; if (transport == "raw") transport = "tcp";
                if (transport != "tcp" && transport != "ws" && transport != "grpc" && transport != "xhttp") throw new FormatException("本版 VLESS 支持 TCP、WS、gRPC、XHTTP，其他传输先过滤");
                p["network"] = transport;
                if (transport == "ws")
                {
                    var opts = new JObject { ["path"] = query["path"] ?? "/" }; if (query["host"] != null) opts["headers"] = new JObject { ["Host"] = query["host"] };
                    // Early data is enabled only when ed parses as a positive number; the header
                    // name then defaults when eh is absent.
                    if (int.TryParse(query["ed"], out var earlyData) && earlyData > 0) { opts["max-early-data"] = earlyData; opts["early-data-header-name"] = query["eh"] ?? "Sec-WebSocket-Protocol"; }
                    p["ws-opts"] = opts;
                }
                if (transport == "grpc") p["grpc-opts"] = new JObject { ["grpc-service-name"] = query["serviceName"] ?? "" };
                if (transport == "xhttp")
                {
                    var mode = query["mode"] ?? "auto"; if (!new[] { "auto", "stream-one", "stream-up", "packet-up" }.Contains(mode)) throw new FormatException("XHTTP mode 无效");
                    if (!string.IsNullOrWhiteSpace(query["extra"]) && query["extra"].Trim() != "{}") throw new FormatException("暂不支持含扩展 extra 配置的 XHTTP 节点");
                    // The host falls back from the host parameter to the SNI and then to the
                    // server name.
                    p["xhttp-opts"] = new JObject { ["path"] = query["path"] ?? "/", ["host"] = query["host"] ?? sni ?? uri.IdnHost, ["mode"] = mode };
                }
            }
            else
            {
                // hy2 and anytls share these fields; only hy2 adds obfs and port hopping below.
                p["password"] = password; if (!string.IsNullOrEmpty(sni)) p["sni"] = sni; p["skip-cert-verify"] = insecure; if (query["alpn"] != null) p["alpn"] = new JArray(query["alpn"].Split(','));
                if (scheme == "hy2")
                {
                    var obfs = query["obfs"]; if (!string.IsNullOrEmpty(obfs)) { if (obfs != "salamander") throw new FormatException("不支持的 Hy2 混淆"); if (string.IsNullOrEmpty(query["obfs-password"])) throw new FormatException("Hy2 缺少混淆密码"); p["obfs"] = obfs; p["obfs-password"] = query["obfs-password"]; }
                    var ports = query["mport"] ?? query["ports"];
                    // Each comma-separated part must be a port or a low-high range within 1–65535
                    // with low ≤ high, e.g. 443,20000-30000 passes and 500-400 fails; the string
                    // is stored unchanged.
                    if (!string.IsNullOrEmpty(ports)) { foreach (var range in ports.Split(',')) { var parts = range.Split('-'); if (parts.Length > 2 || parts.Any(part => !int.TryParse(part, out var value) || value < 1 || value > 65535) || (parts.Length == 2 && int.Parse(parts[0]) > int.Parse(parts[1]))) throw new FormatException("Hy2 端口范围无效"); } p["ports"] = ports; }
                }
                else if (query["fp"] != null) p["client-fingerprint"] = query["fp"];
            }
            // The original line is kept as Uri.
            return new Node { Uri = text, Name = name, Protocol = scheme, Proxy = p };
        }
        /// <summary>
        /// Empty, 0 and false give false; 1 and true give true, case-insensitively; anything else
        /// throws.
        /// </summary>
        static bool Flag(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            throw new FormatException("节点布尔参数无效");
        }
    }
}
