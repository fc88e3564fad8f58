// Stand-in for the proxy service's backend panel (a server that can't be had): domain config,
// routing rules, sign-in, subscription, log upload, version info and the website, shop and device
// pages, over HTTPS with its own test CA (DESIGN 3 and 4.1). Accounts come from accounts.json;
// devices, sign-ins, shop purchases, uploads and certificates are kept in the data folder.
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string? Opt(string name, string env, string? fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : Environment.GetEnvironmentVariable(env) ?? fallback;
}
var home = Opt("--home", "QUARIREL_PANEL_HOME", typeof(Account).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(m => m.Key == "PanelHome").Value)!;
var data = Opt("--data", "QUARIREL_PANEL_DATA", "/tmp/quarirel-panel")!;
var port = int.Parse(Opt("--port", "QUARIREL_PANEL_PORT", "8443")!);
var logLimit = int.Parse(Opt("--log-limit", "QUARIREL_PANEL_LOG_LIMIT", "131072")!);
var origin = $"https://localhost:{port}";
string Home(string name) => Path.Combine(home, name);
string Data(string name) => Path.Combine(data, name);
var json = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
Directory.CreateDirectory(data);
if (args.Contains("--open-logs")) { OpenLogs(Opt("--open-logs", "QUARIREL_PANEL_REPORT", null)); return; }

var state = File.Exists(Data("state.json")) ? JsonSerializer.Deserialize<State>(File.ReadAllText(Data("state.json")), json)! : new State();
var enlinkKey = Convert.FromBase64String(File.ReadAllText(Home("enlink.key")).Trim());
var hits = new Dictionary<string, Queue<DateTime>>();
var offers = new Dictionary<string, (string Name, int Days, decimal Price)> { ["month"] = ("月付", 30, 15m), ["quarter"] = ("季付", 90, 40m), ["year"] = ("年付", 365, 150m) };
var (versionInfo, downloads) = Release();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = data });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => { k.Limits.MaxRequestBodySize = 4 << 20; k.ListenLocalhost(port, l => l.UseHttps(Certificate())); });
var app = builder.Build();
app.Use(async (c, next) =>
{
    // Like the real site's web server, repeated slashes are merged (a base URL + "/path" gives "//path").
    if (c.Request.Path.Value!.Contains("//")) c.Request.Path = new PathString(Regex.Replace(c.Request.Path.Value, "/{2,}", "/"));
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Path} {c.Response.StatusCode}");
});
app.UseRouting();

// 3.1 and 3.2: the domain config names this panel for every role; the rules file is served as it is.
app.MapGet("/s.json", () => Results.Json(new JsonObject
{
    ["oU"] = new JsonArray(origin), ["sU"] = origin, ["jU"] = origin, ["rU"] = origin + "/routing-rules.json",
    ["wv"] = origin + "/windows-client-info.json", ["dnsBackup"] = new JsonArray("https://223.5.5.5/dns-query")
}, json));
app.MapGet("/routing-rules.json", () => Results.Bytes(File.ReadAllBytes(Home("routing-rules.json")), "application/json"));

// 3.3 sign-in: password, device count, then a new token and a sealed subscription URL.
app.MapPost("/api/v2/login", async (HttpContext c) =>
{
    var body = (await Body(c, 65536)).Node as JsonObject;
    string? email = S(body?["email"])?.Trim().ToLowerInvariant(), password = S(body?["passwd"]), device = S((body?["device"] as JsonObject)?["installation_id"]);
    if (email is null || password is null || string.IsNullOrWhiteSpace(device) || device.Length > 4096) return Fail(c, 400, "invalid_request", "请求格式无效");
    var file = Accounts();
    var (a, wait) = Check(file, email, password);
    if (wait > 0) return Fail(c, 429, "rate_limited", $"登录尝试过于频繁，请 {wait} 秒后再试", wait);
    if (a is null) return Fail(c, 401, "invalid_credentials", "邮箱或者密码错误");
    var sub = a.Type == "sub_account";
    if (a.Disabled) return Fail(c, 403, sub ? "employee_credential_unavailable" : "account_unavailable", sub ? "子账号已被主账号停用" : "账号已停用，请联系客服");
    Grant grant;
    lock (state)
    {
        var devices = state.Devices.TryGetValue(email, out var list) ? list : state.Devices[email] = [];
        var known = devices.Find(d => d.Id == device);
        if (known is null)
        {
            if (devices.Count >= a.DeviceLimit)
                return Fail(c, 403, !sub ? "device_limit_exceeded" : a.DeviceLimit == 1 ? "employee_device_mismatch" : "employee_device_limit_exceeded",
                    sub ? "子账号已达设备上限，请联系主账号持有人移除旧设备" : $"该账号最多可在 {a.DeviceLimit} 台设备上登录，请先在官网移除不用的设备");
            devices.Add(known = new Device { Id = device, First = DateTimeOffset.Now });
        }
        known.Last = DateTimeOffset.Now;
        // Every sign-in gets its own token and link (the client refuses a re-issued link); a
        // device keeps only its last few sign-ins.
        state.Grants.Add(grant = new Grant { Token = NewToken(), Sub = NewToken(), Email = email, Device = device, Issued = DateTimeOffset.Now });
        var mine = state.Grants.Where(g => g.Email == email && g.Device == device).ToList();
        foreach (var old in mine.Take(mine.Count - 5)) state.Grants.Remove(old);
        Save();
    }
    var owner = OwnerOf(a, file); var plan = PlanOf(owner);
    return Results.Json(new JsonObject
    {
        ["status"] = 1, ["token"] = grant.Token, ["Enlink"] = Seal($"{origin}/sub/{grant.Sub}"), ["name"] = a.Name ?? a.Email,
        ["money"] = (sub ? 0 : plan.Money).ToString("0.00"), ["expire_in"] = Shown(plan.Expire), ["level"] = owner.Level,
        ["account_type"] = sub ? "sub_account" : "owner", ["announcement"] = file.Announcement?.DeepClone()
    }, json);
});

// 3.4 subscription: the node links of the account (a sub-account's owner) as Base64.
app.MapGet("/sub/{sub}", (HttpContext c, string sub) =>
{
    var file = Accounts(); Grant? g; bool known;
    lock (state) { g = state.Grants.Find(x => x.Sub == sub); known = g != null && Known(g); }
    var a = file.Accounts.FirstOrDefault(x => x.Email == g?.Email);
    if (g is null || a is null) return Fail(c, 404, "not_found", "订阅地址无效，请重新登录");
    if (a.Disabled) return Fail(c, 403, a.Type == "sub_account" ? "employee_credential_unavailable" : "account_unavailable", "账号已停用");
    if (!known) return Fail(c, 403, "device_not_allowed", "此设备已从账号中移除，请重新登录");
    var wait = Wait("sub:" + a.Email, 20, 60, true);
    if (wait > 0) return Fail(c, 429, "rate_limited", "订阅更新过于频繁，请稍后再试", wait);
    var owner = OwnerOf(a, file);
    if (PlanOf(owner).Expire < DateTimeOffset.Now) return Fail(c, 410, "plan_expired", "套餐已到期，请续费后再更新订阅");
    return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", owner.Nodes))), "text/plain; charset=utf-8");
});

// 3.5 log upload: only sealed records, within the size limit, a few per ten minutes; kept as sent.
app.MapPost("/api/v2/logs", async (HttpContext c) =>
{
    string? auth = c.Request.Headers.Authorization; Grant? g = null;
    if (!string.IsNullOrWhiteSpace(auth))
    {
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        lock (state) g = state.Grants.Find(x => token.Length > 0 && x.Token == token && Known(x));
        if (g is null) return Fail(c, 401, "invalid_token", "登录凭据无效或已过期");
    }
    var who = "logs:" + (g?.Email ?? c.Connection.RemoteIpAddress?.ToString());
    var wait = Wait(who, 3, 600, false);
    if (wait > 0) return Fail(c, 429, "rate_limited", $"上传过于频繁，请在 {wait} 秒后重试", wait);
    var (node, large) = await Body(c, logLimit * 2 + 4096);
    var body = node as JsonObject; var log = S(body?["log"]); var version = S(body?["app_version"]);
    if (large || log != null && Encoding.UTF8.GetByteCount(log) > logLimit) return Fail(c, 413, "too_large", $"日志超过 {logLimit} 字节");
    if (log is null || version is null || !Regex.IsMatch(version, @"\A\d+(\.\d+){2,3}\z") || !(body!["platform"] is JsonValue p && p.TryGetValue(out int platform) && platform == 1))
        return Fail(c, 400, "invalid_request", "请求格式无效");
    var lines = log.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
    var bad = Array.FindIndex(lines, l => !IsRecord(l));
    if (lines.Length == 0 || bad >= 0) return Fail(c, 400, "invalid_log", lines.Length == 0 ? "日志为空" : $"第 {bad + 1} 行不是加密日志记录");
    var received = DateTimeOffset.Now;
    var id = $"QL-{received:yyyyMMdd}-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(received.ToString("O") + "\n" + log)))[..10];
    Directory.CreateDirectory(Data("logs"));
    File.WriteAllText(Data($"logs/{id}.json"), new JsonObject
    {
        ["report_id"] = id, ["received"] = received.ToString("O"), ["account"] = g?.Email, ["device"] = g?.Device, ["app_version"] = version, ["log"] = log
    }.ToJsonString(json));
    Wait(who, 3, 600, true);
    return Results.Json(new JsonObject { ["status"] = 1, ["code"] = "ok", ["report_id"] = id }, json, statusCode: 201);
});

// 3.6 version info: the release given at start; without one there is nothing to offer.
app.MapGet("/windows-client-info.json", (HttpContext c) => versionInfo is null ? Fail(c, 404, "no_release", "暂无新版本") : Results.Json(versionInfo, json));
app.MapGet("/download", () => Page("下载客户端", versionInfo is null ? "<p>暂无可下载的版本。</p>" :
    $"<p>最新版本 {H(S(versionInfo["version"]))}</p><ul>" + string.Concat(downloads.Select(d => $"<li><a href='/download/{H(d.Key)}'>{H(d.Key)}</a>（{new FileInfo(d.Value).Length:N0} 字节）</li>")) + "</ul>"));
app.MapGet("/download/{name}", (string name) => downloads.TryGetValue(name, out var path) ? Results.File(path, "application/octet-stream", name) : Results.NotFound());

// The website: home, tutorial (the announcement links it), shop (renewal) and device management.
app.MapGet("/", () => Page("河对岸云服务", "<p>稳定、快速的跨境网络加速服务。</p><ul><li><a href='/user/devices'>管理登录设备</a></li>" +
    "<li><a href='/user/tutorial'>使用教程</a></li><li><a href='/download'>下载客户端</a></li></ul><p>续费请在客户端菜单中点击「官网续费」。</p>"));
app.MapGet("/user/tutorial", () => Page("使用教程", "<ol><li>下载并打开客户端，用官网账号登录。</li><li>在托盘菜单中选择线路，再选择「自动分流」或「全局代理」。</li>" +
    "<li>设备数量达到上限时，在<a href='/user/devices'>设备管理</a>中移除不用的设备。</li><li>套餐到期后，在客户端菜单中点击「官网续费」。</li></ol>"));
app.MapGet("/user/shop", (string? token, string? bought) => Shop(token, bought is not null && offers.TryGetValue(bought, out var o) ? $"已续费{o.Name}套餐" : null));
app.MapPost("/user/shop", async (HttpContext c) =>
{
    var form = await c.Request.ReadFormAsync(); var token = form["token"].ToString(); var file = Accounts();
    var (_, a) = Signed(token, file);
    if (a is null || a.Type == "sub_account" || !offers.TryGetValue(form["plan"].ToString(), out var offer)) return Shop(token, null);
    lock (state)
    {
        var plan = PlanOf(a);
        if (plan.Money < offer.Price) return Shop(token, "余额不足，请先充值");
        var start = plan.Expire > DateTimeOffset.Now ? plan.Expire : DateTimeOffset.Now;
        state.Plans[a.Email] = new Plan { Money = plan.Money - offer.Price, Expire = start.AddDays(offer.Days) };
        Save();
    }
    // Redirected, so that reloading the result does not buy again.
    return Results.Redirect($"/user/shop?token={Uri.EscapeDataString(token)}&bought={form["plan"]}");
});
app.MapGet("/user/devices", (string? token) => Devices(token));
app.MapPost("/user/devices", async (HttpContext c) =>
{
    var form = await c.Request.ReadFormAsync(); var file = Accounts(); var token = form["token"].ToString();
    if (token.Length == 0)
    {
        var (account, wait) = Check(file, form["email"].ToString().Trim().ToLowerInvariant(), form["password"].ToString());
        if (account is null || account.Disabled) return Page("管理登录设备", wait > 0 ? $"<p>登录尝试过于频繁，请 {wait} 秒后再试。</p>" : "<p>邮箱或者密码错误。</p><p><a href='/user/devices'>重新登录</a></p>", wait > 0 ? 429 : 401);
        lock (state) { state.Grants.Add(new Grant { Token = token = NewToken(), Sub = NewToken(), Email = account.Email, Issued = DateTimeOffset.Now }); Save(); }
        return Results.Redirect("/user/devices?token=" + token);
    }
    var (_, a) = Signed(token, file);
    if (a is null) return Devices(token);
    lock (state)
    {
        foreach (var email in Managed(a, file))
            if (state.Devices.TryGetValue(email, out var list)) list.RemoveAll(d => Short(d.Id) == form["remove"].ToString());
        Save();
    }
    return Results.Redirect("/user/devices?token=" + Uri.EscapeDataString(token));
});

// The node servers stand in as plain TCP listeners on the loopback ports their links name, so the
// client's latency test (a TCP connect) reaches them; the core stand-in never dials them.
foreach (var nodePort in Accounts().Accounts.SelectMany(a => a.Nodes).Select(l => Regex.Match(l, @"@127\.0\.0\.1:(\d+)")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).Distinct())
    try { var node = new System.Net.Sockets.TcpListener(IPAddress.Loopback, nodePort); node.Start(); _ = Task.Run(async () => { while (true) (await node.AcceptTcpClientAsync()).Dispose(); }); }
    catch (System.Net.Sockets.SocketException) { }

Console.WriteLine($"Quarirel panel stand-in on {origin} (data {data}, CA {Data("ca.pem")})");
app.Run();

IResult Shop(string? token, string? message)
{
    var file = Accounts(); var (_, a) = Signed(token, file);
    if (a is null) return Page("官网续费", "<p>登录状态无效或已过期，请在客户端重新登录后再打开续费页面。</p>", 401);
    if (a.Type == "sub_account") return Page("官网续费", "<p>子账号请联系主账号持有人续费。</p>", 403);
    var plan = PlanOf(a); var expired = plan.Expire < DateTimeOffset.Now;
    return Page("官网续费", (message is null ? "" : $"<p><b>{H(message)}</b></p>") +
        $"<table><tr><th>账号</th><td>{H(a.Name)}（{H(a.Email)}）</td></tr><tr><th>等级</th><td>VIP {a.Level}</td></tr>" +
        $"<tr><th>套餐</th><td>{(expired ? "已到期" : "有效")}，到期时间 {Shown(plan.Expire)}</td></tr><tr><th>余额</th><td>¥{plan.Money:0.00}</td></tr></table><h2>续费套餐</h2>" +
        string.Concat(offers.Select(o => $"<form method='post' action='/user/shop'><input type='hidden' name='token' value='{H(token)}'><input type='hidden' name='plan' value='{o.Key}'>" +
            $"<button>{o.Value.Name} {o.Value.Days} 天 · ¥{o.Value.Price:0.00}</button></form>")));
}

IResult Devices(string? token)
{
    var file = Accounts(); var (grant, a) = Signed(token, file);
    if (a is null)
        return Page("管理登录设备", (string.IsNullOrEmpty(token) ? "" : "<p>登录状态已过期，请重新登录。</p>") + "<form method='post' action='/user/devices'><p><label>邮箱 <input name='email' type='email' required></label></p>" +
            "<p><label>密码 <input name='password' type='password' required></label></p><button>登录</button></form>", string.IsNullOrEmpty(token) ? 200 : 401);
    var rows = new StringBuilder();
    lock (state)
        foreach (var email in Managed(a, file))
            foreach (var d in state.Devices.GetValueOrDefault(email) ?? new List<Device>())
                rows.Append($"<tr><td>{H(email)}</td><td>{Short(d.Id)}</td><td>{d.First:yyyy-MM-dd HH:mm}</td><td>{d.Last:yyyy-MM-dd HH:mm}</td><td><form method='post' action='/user/devices'>" +
                    $"<input type='hidden' name='token' value='{H(token)}'><input type='hidden' name='remove' value='{Short(d.Id)}'><button>移除</button></form></td></tr>");
    return Page("管理登录设备", $"<p>{H(a.Email)}：最多 {a.DeviceLimit} 台设备。移除后，该设备需要重新登录。</p>" +
        $"<table><tr><th>账号</th><th>设备</th><th>首次登录</th><th>最近登录</th><th></th></tr>{rows}</table>" +
        (a.Type == "sub_account" ? "" : $"<p><a href='/user/shop?token={Uri.EscapeDataString(token!)}'>续费套餐</a></p>"));
}

IResult Page(string title, string body, int status = 200) => Results.Content(
    $"<!doctype html><html lang='zh-CN'><head><meta charset='utf-8'><title>{H(title)} · 河对岸云服务</title><style>body{{font:15px sans-serif;max-width:760px;margin:32px auto;padding:0 16px;color:#203248}}" +
    $"a{{color:#1768b5}}td,th{{padding:4px 10px;border-bottom:1px solid #dde;text-align:left}}form{{display:inline-block;margin:4px}}</style></head><body><h1>{H(title)}</h1>{body}<p><a href='/'>河对岸云服务首页</a></p></body></html>",
    "text/html; charset=utf-8", Encoding.UTF8, status);

IResult Fail(HttpContext c, int status, string code, string reason, int retry = 0)
{
    if (retry > 0) c.Response.Headers.RetryAfter = retry.ToString();
    return Results.Json(new JsonObject { ["code"] = code, ["reason"] = reason }, json, statusCode: status);
}

async Task<(JsonNode? Node, bool Large)> Body(HttpContext c, int limit)
{
    if (c.Request.ContentLength > limit) return (null, true);
    var buffer = new MemoryStream(); var chunk = new byte[65536]; int n;
    while ((n = await c.Request.Body.ReadAsync(chunk)) > 0) { buffer.Write(chunk, 0, n); if (buffer.Length > limit) return (null, true); }
    try { return (JsonNode.Parse(buffer.ToArray()), false); } catch (JsonException) { return (null, false); }
}

// Seconds to wait when key has had max events in the window; count records this one if allowed.
int Wait(string key, int max, int seconds, bool count)
{
    lock (hits)
    {
        var now = DateTime.UtcNow;
        if (!hits.TryGetValue(key, out var q)) hits[key] = q = new Queue<DateTime>();
        while (q.Count > 0 && (now - q.Peek()).TotalSeconds >= seconds) q.Dequeue();
        if (q.Count >= max) return Math.Max(1, (int)Math.Ceiling(seconds - (now - q.Peek()).TotalSeconds));
        if (count) q.Enqueue(now);
        return 0;
    }
}

// The account when the password matches; five failures in ten minutes lock the email for a while.
(Account? Account, int Wait) Check(AccountsFile file, string email, string password)
{
    var wait = Wait("login:" + email, 5, 600, false);
    if (wait > 0) return (null, wait);
    var a = file.Accounts.FirstOrDefault(x => x.Email == email);
    if (a != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a.Password), Encoding.UTF8.GetBytes(password))) return (a, 0);
    Wait("login:" + email, 5, 600, true);
    return (null, 0);
}

(Grant?, Account?) Signed(string? token, AccountsFile file)
{
    Grant? g = null;
    if (!string.IsNullOrEmpty(token)) lock (state) g = state.Grants.Find(x => x.Token == token && Known(x));
    return (g, g is null ? null : file.Accounts.FirstOrDefault(x => x.Email == g.Email && !x.Disabled));
}

bool Known(Grant g) => g.Device is null || state.Devices.TryGetValue(g.Email, out var list) && list.Any(d => d.Id == g.Device);
IEnumerable<string> Managed(Account a, AccountsFile file) => file.Accounts.Where(x => x == a || x.Owner == a.Email).Select(x => x.Email);
AccountsFile Accounts() => JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(Home("accounts.json")), json)!;
Account OwnerOf(Account a, AccountsFile file) => a.Type == "sub_account" ? file.Accounts.First(x => x.Email == a.Owner) : a;
Plan PlanOf(Account owner) { lock (state) return state.Plans.GetValueOrDefault(owner.Email) ?? new Plan { Money = owner.Money, Expire = owner.Expire }; }
void Save() { lock (state) File.WriteAllText(Data("state.json"), JsonSerializer.Serialize(state, json)); }
static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
static string Short(string id) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..8];
static string Shown(DateTimeOffset time) => time.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss");
static string H(string? text) => WebUtility.HtmlEncode(text ?? "");
static string? S(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

static bool IsRecord(string line)
{
    try
    {
        return JsonNode.Parse(line) is JsonObject o && o.Count == 4 && o["v"] is JsonValue v && v.TryGetValue(out int version) && version == 1
            && new[] { "key", "nonce", "data" }.All(f => S(o[f]) is { } s && Regex.IsMatch(s, @"\A[A-Za-z0-9+/]+={0,2}\z"));
    }
    catch (JsonException) { return false; }
}

// The Enlink: AES-GCM under the shared key, "v1." + Base64(12-byte nonce | ciphertext | 16-byte tag).
string Seal(string url)
{
    var plain = Encoding.UTF8.GetBytes(url); var sealedBytes = new byte[12 + plain.Length + 16];
    RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, 12));
    using var gcm = new AesGcm(enlinkKey, 16);
    gcm.Encrypt(sealedBytes.AsSpan(0, 12), plain, sealedBytes.AsSpan(12, plain.Length), sealedBytes.AsSpan(12 + plain.Length));
    return "v1." + Convert.ToBase64String(sealedBytes);
}

// A test CA and a localhost certificate it signs, made once and kept in the data folder.
X509Certificate2 Certificate()
{
    var pfx = Data("server.pfx");
    if (!File.Exists(pfx) || !File.Exists(Data("ca.pem")))
    {
        // A name of its own per data folder: Mono keeps trusted CAs by subject hash.
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Quarirel Panel Test CA " + Guid.NewGuid().ToString("N")[..8], caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16); serial[0] &= 0x7F;
        using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), serial);
        File.WriteAllBytes(pfx, leaf.CopyWithPrivateKey(key).Export(X509ContentType.Pfx));
        File.WriteAllText(Data("ca.pem"), ca.ExportCertificatePem() + "\n");
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

// --release-dir DIR --release-version X.Y.Z [--installer FILE] [--release-notes TEXT]: the folder
// zipped as the portable package, each package described by a payload signed with the update key.
(JsonObject?, Dictionary<string, string>) Release()
{
    var files = new Dictionary<string, string>();
    string? dir = Opt("--release-dir", "QUARIREL_PANEL_RELEASE_DIR", null), version = Opt("--release-version", "QUARIREL_PANEL_RELEASE_VERSION", null);
    if (dir is null) return (null, files);
    if (version is null || !Regex.IsMatch(version, @"\A[0-9]{1,5}(\.[0-9]{1,5}){2}\z")) throw new ArgumentException("--release-version X.Y.Z is required with --release-dir");
    Directory.CreateDirectory(Data("release"));
    var zip = Data($"release/Quarirel-{version}-portable.zip");
    File.Delete(zip); ZipFile.CreateFromDirectory(dir, zip);
    var info = new JsonObject
    {
        ["version"] = version, ["url"] = origin + "/download", ["notes"] = Opt("--release-notes", "QUARIREL_PANEL_RELEASE_NOTES", $"河对岸云服务客户端 {version}"),
        ["portable"] = Envelope("Quarirel.Windows.Portable", zip)
    };
    if (Opt("--installer", "QUARIREL_PANEL_INSTALLER", null) is { } installer)
    {
        var copy = Data($"release/Quarirel-{version}-setup.exe"); File.Copy(installer, copy, true);
        info["installer"] = Envelope("Quarirel.Windows.Setup", copy);
    }
    return (info, files);

    JsonObject Envelope(string product, string path)
    {
        files[Path.GetFileName(path)] = path;
        using var package = File.OpenRead(path);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["schema"] = 1, ["product"] = product, ["architecture"] = "x86_64", ["version"] = version, ["minimum_os"] = "6.1", ["size"] = package.Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)), ["url"] = $"{origin}/download/{Path.GetFileName(path)}"
        });
        using var rsa = RSA.Create(); rsa.FromXmlString(File.ReadAllText(Home("update-release-private-key.xml")));
        return new JsonObject { ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
    }
}

// --open-logs [REPORT]: prints the kept uploads with every record opened by the log private key.
void OpenLogs(string? only)
{
    using var rsa = RSA.Create(); rsa.FromXmlString(File.ReadAllText(Home("log-private-key.xml")));
    foreach (var path in Directory.Exists(Data("logs")) ? Directory.GetFiles(Data("logs"), "*.json").Order() : Enumerable.Empty<string>())
    {
        var upload = JsonNode.Parse(File.ReadAllText(path))!;
        if (only != null && S(upload["report_id"]) != only) continue;
        Console.WriteLine($"== {upload["report_id"]} received {upload["received"]} account {upload["account"]?.ToString() ?? "(anonymous)"} app {upload["app_version"]}");
        foreach (var line in S(upload["log"])!.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            try
            {
                var record = JsonNode.Parse(line)!;
                var key = rsa.Decrypt(Convert.FromBase64String(S(record["key"])!), RSAEncryptionPadding.OaepSHA1);
                var sealedData = Convert.FromBase64String(S(record["data"])!); var plain = new byte[sealedData.Length - 16];
                using (var gcm = new AesGcm(key, 16)) gcm.Decrypt(Convert.FromBase64String(S(record["nonce"])!), sealedData.AsSpan(0, plain.Length), sealedData.AsSpan(plain.Length), plain);
                var entry = JsonNode.Parse(plain)!;
                Console.WriteLine($"{entry["time"]} [{entry["category"]}] {entry["content"]}");
            }
            catch (Exception e) when (e is CryptographicException or FormatException or JsonException) { Console.WriteLine("[cannot open] " + e.Message); }
    }
}

sealed class Account
{
    public string Email = "", Password = "", Type = "owner";
    public string? Name, Owner;
    public int Level, DeviceLimit = 1;
    public decimal Money;
    public DateTimeOffset Expire;
    public bool Disabled;
    public string[] Nodes = [];
}
sealed class AccountsFile { public JsonObject? Announcement; public List<Account> Accounts = []; }
sealed class State
{
    public Dictionary<string, List<Device>> Devices = [];
    public List<Grant> Grants = [];
    /// <summary>Plans bought in the shop, which take the place of accounts.json's.</summary>
    public Dictionary<string, Plan> Plans = [];
}
sealed class Device { public string Id = ""; public DateTimeOffset First, Last; }
sealed class Grant { public string Token = "", Sub = "", Email = ""; public string? Device; public DateTimeOffset Issued; }
sealed class Plan { public decimal Money; public DateTimeOffset Expire; }
