/*
 * Reads and writes the user's WinINet per-connection proxy settings through unmanaged option
 * lists, runs a short loopback TCP self-check, turns Mihomo log lines into short localized
 * summaries without request targets, and validates remote JSON, URLs, domain rules and CIDR rules.
 * LegacyProxySetting builds its option structs in unmanaged memory and frees each buffer in
 * finally blocks. MihomoLog sorts each line by level, transport, failure text and outbound, and
 * can also return a traffic key for grouping similar events. DomainConfig.Parse uses Validation to
 * turn a size-capped JSON document into origins, links and a filtered DNS backup list.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
namespace Quarirel {
  /// <summary>
  /// Wraps the WinINet per-connection option calls; the options are always passed with a zero
  /// connection handle.
  /// </summary>
  public static class LegacyProxySetting {
    const int PerConnectionOption = 75;
    [DllImport("wininet.dll", EntryPoint="InternetSetOption", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int size);
    [DllImport("wininet.dll", EntryPoint="InternetQueryOption", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool InternetQueryOption(IntPtr handle, int option, IntPtr buffer, ref int size);
    [DllImport("kernel32.dll")]
    static extern IntPtr GlobalFree(IntPtr value);

    /// <summary>
    /// All members share offset 0; the FILETIME keeps the union 8 bytes wide with 4-byte
    /// alignment, as in the native union, so Option is 12 bytes in a 32-bit process and 16 in a
    /// 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct Value {
      [FieldOffset(0)] public int Number;
      [FieldOffset(0)] public IntPtr Text;
      [FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME Time;
    }
    /// <summary>
    /// Kind holds the option identifier; Value holds either a number for flag options or a pointer
    /// to a UTF-16 string for the text options.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Option {
      public int Kind;
      public Value Value;
    }
    /// <summary>
    /// Size must equal the marshalled size of this struct, and Options points to Count consecutive
    /// Option structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct OptionList {
      public int Size;
      public IntPtr Connection;
      public int Count;
      public int Error;
      public IntPtr Options;
    }
    public static ProxySnapshot Query() {
      return QueryWithDiagnostics(null);
    }
    internal static ProxySnapshot QueryWithDiagnostics(Action<string> report) {
      return QueryOptions(ReadQueryOption, report);
    }

    // The reader is passed in so the query can be tested without touching the
    // live user's proxy settings.
    internal static ProxySnapshot QueryOptions(Func<ProxyQueryOption, (int Number, string Text)> read, Action<string> report) {
      // Reads the flags first, then server, bypass and PAC text, one native call each; any query
      // failure is reported before it reaches the caller.
      try {
        int flags;
        try {
          // The UI flags option is tried first; only a ProxySettingsQueryException switches to the
          // older Flags option, after the first failure has been reported.
          flags = read(ProxyQueryOption.FlagsUi).Number;
        } catch (ProxySettingsQueryException exception) {
          if (report != null)
            report(exception.Message + "；改用旧版 Flags 查询");
          flags = read(ProxyQueryOption.Flags).Number;
          if (report != null)
            report("旧版 Flags 查询成功");
        }
        // A failure while reading the text options, or in the Flags fallback, goes to the outer
        // catch, which reports it and rethrows it unchanged.
        return new ProxySnapshot {
          Flags = flags,
          Server = read(ProxyQueryOption.Server).Text,
          Bypass = read(ProxyQueryOption.Bypass).Text,
          Pac = read(ProxyQueryOption.Pac).Text,
        };
      } catch (ProxySettingsQueryException exception) {
        if (report != null)
          report(exception.Message);
        throw;
      }
    }

    /// <summary>
    /// Queries a single option: one Option slot and a one-entry list are allocated, the native call
    /// fills the slot in place, and both are always freed.
    /// </summary>
    static (int Number, string Text) ReadQueryOption(ProxyQueryOption option) {
      var optionPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Option)));
      var list = new OptionList {
        Size = Marshal.SizeOf(typeof(OptionList)),
        Count = 1,
        Options = optionPointer,
      };
      var listPointer = Marshal.AllocHGlobal(list.Size);
      IntPtr textPointer = IntPtr.Zero;
      try {
        Marshal.StructureToPtr(new Option { Kind = (int)option }, optionPointer, false);
        Marshal.StructureToPtr(list, listPointer, false);
        // The size is passed by reference, so the native call may overwrite it; the struct size is
        // the only value put into it beforehand.
        var length = list.Size;
        if (!InternetQueryOption(IntPtr.Zero, PerConnectionOption, listPointer, ref length))
          throw new ProxySettingsQueryException(option, Marshal.GetLastWin32Error());
        var returned = Marshal.PtrToStructure<Option>(optionPointer).Value;
        // Flag options return their number and a null text, so for them no string pointer is ever
        // freed.
        if (option == ProxyQueryOption.Flags || option == ProxyQueryOption.FlagsUi)
          return (returned.Number, null);
        // The pointer is stored before the string is copied so that the finally block frees the
        // native buffer, even if copying fails; a zero pointer gives a null text.
        textPointer = returned.Text;
        return (0, Marshal.PtrToStringUni(textPointer));
      } finally {
        // The string buffer comes from WinINet rather than from Marshal, so it is released with
        // GlobalFree and not FreeHGlobal.
        if (textPointer != IntPtr.Zero)
          GlobalFree(textPointer);
        Marshal.FreeHGlobal(listPointer);
        Marshal.FreeHGlobal(optionPointer);
      }
    }

    /// <summary>
    /// Writes all four settings in one call: Kind values 1 to 4 are stored in the order flags,
    /// server, bypass and PAC.
    /// </summary>
    public static void Apply(ProxySnapshot snapshot) {
      var size = Marshal.SizeOf(typeof(Option));
      var optionsPointer = Marshal.AllocHGlobal(size * 4);
      // Slot 0 stays IntPtr.Zero so that index i lines up with Kind i + 1; the flags go in as a
      // number, not a string.
      var stringPointers = new IntPtr[] {
        IntPtr.Zero,
        Marshal.StringToHGlobalUni(snapshot.Server),
        Marshal.StringToHGlobalUni(snapshot.Bypass),
        Marshal.StringToHGlobalUni(snapshot.Pac),
      };
      var list = new OptionList {
        Size = Marshal.SizeOf(typeof(OptionList)),
        Count = 4,
        Options = optionsPointer,
      };
      var listPointer = Marshal.AllocHGlobal(list.Size);
      try {
        for (var i = 0; i < 4; i++) {
          // Each Option is written at offset i * size, so slot 2 starts two struct widths past
          // optionsPointer, matching the contiguous array that Options points to.
          Marshal.StructureToPtr(new Option {
            Kind = i + 1,
            Value = i == 0 ? new Value { Number = snapshot.Flags } : new Value { Text = stringPointers[i] },
          }, IntPtr.Add(optionsPointer, i * size), false);
        }
        Marshal.StructureToPtr(list, listPointer, false);
        // The Win32 error code is read straight after the failing call, before any other API call
        // can overwrite it.
        if (!InternetSetOption(IntPtr.Zero, PerConnectionOption, listPointer, list.Size))
          throw new Win32Exception(Marshal.GetLastWin32Error());
        // These two calls, with no buffer, run only after the write succeeds, because a failed
        // write throws first.
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
      } finally {
        // Strings, list and option array are freed whether or not the native call succeeded.
        foreach (var pointer in stringPointers)
          if (pointer != IntPtr.Zero)
            Marshal.FreeHGlobal(pointer);
        Marshal.FreeHGlobal(listPointer);
        Marshal.FreeHGlobal(optionsPointer);
      }
    }
  }
  // A single owned listener over loopback checks local TCP connectivity with
  // DNS, Mihomo and upstream networks excluded.
  internal static class LoopbackSelfCheck {
    internal const int BudgetMilliseconds = 1500;
    /// <summary>
    /// Always returns a JObject with address, budget, phase and elapsed time. Only cancellation
    /// through the caller's token escapes as an exception; any other failure becomes a result
    /// value.
    /// </summary>
    internal static async Task<JObject> Run(Func<TcpClient, int, Task> connect = null, CancellationToken token = default(CancellationToken)) {
      var elapsed = Stopwatch.StartNew();
      var result = new JObject { ["address"] = "127.0.0.1", ["budget_ms"] = BudgetMilliseconds };
      TcpListener listener = null;
      var phase = "listen";
      try {
        // Port 0 lets the OS choose a free loopback port, and a backlog of 1 is enough for the
        // single probe connection.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.ExclusiveAddressUse = true;
        listener.Start(1);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        result["test_port"] = port;
        // The phase moves to connect only after the listener has started, so a failure in binding
        // is reported with phase listen.
        phase = "connect";
        var reachable = await Core.ProbeLocalPort(port, token, BudgetMilliseconds, async (client, target) => {
          try {
            // A custom connect delegate, when given, replaces the real ConnectAsync, so the probe
            // can be driven without a real connection attempt.
            await (connect == null ? client.ConnectAsync(IPAddress.Loopback, target) : connect(client, target)).ConfigureAwait(false);
          } catch (SocketException exception) {
            // The socket error is wrapped with the SocketException kept as inner exception; the
            // socket-error filter below accepts either form.
            throw new IOException("Loopback connection failed", exception);
          }
        }).ConfigureAwait(false);
        result["result"] = reachable ? "connected" : "timeout";
      } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        throw;
      } catch (Exception exception) when (exception is SocketException || exception.InnerException is SocketException) {
        result["result"] = "socket-error";
        // Only the SocketError name is recorded, taken from the exception itself or from its inner
        // exception, not the message text.
        result["socket_error"] = ((exception as SocketException) ?? (SocketException)exception.InnerException).SocketErrorCode.ToString();
      } catch (Exception exception) {
        result["result"] = "check-error";
        result["error_type"] = exception.GetType().Name;
      } finally {
        // The listener is stopped on every path, including the rethrown cancellation.
        listener?.Stop();
      }
      result["phase"] = phase;
      result["elapsed_ms"] = elapsed.ElapsedMilliseconds;
      return result;
    }
  }

  /// <summary>
  /// Builds log summaries from fixed phrases and whitelisted identifiers only, so free text from a
  /// log line never reaches the output.
  /// </summary>
  internal static class MihomoLog {
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Outbound names count only when followed by whitespace, a quote, a bracket or the end of the
    /// text, so a longer name that starts with a known one does not match.
    /// </summary>
    const string KnownOutbound = @"(DIRECT|REJECT(?:-DROP)?|GLOBAL|QuarirelDns|Quarirel(?:Node(?:-[0-9a-f]{64})?)?)(?=[\s""'\[]|$)";
    static readonly Regex Level = new Regex(
      @"\blevel=[""']?(info|warning|warn|error|fatal|debug)\b", Options);
    static readonly Regex Transport = new Regex(@"\[(TCP|UDP)\]", Options);
    static readonly Regex Rule = new Regex(
      @"\bmatch\s+(DomainSuffix|DomainKeyword|DomainRegex|Domain|IPCIDR6|IPCIDR|GeoIP|GeoSite|RuleSet|ProcessName|ProcessPath|Match|Final)(?=[(/\s]|$)", Options);
    static readonly Regex Route = new Regex(
      @"\busing\s+" + KnownOutbound, Options);
    static readonly Regex DialRoute = new Regex(
      @"\[(?:TCP|UDP)\]\s+dial\s+" + KnownOutbound, Options);
    /// <summary>
    /// Matches only IPv4 or IPv6 loopback endpoints with a port; the lookbehind stops a match from
    /// starting inside a longer address.
    /// </summary>
    static readonly Regex LocalEndpoint = new Regex(@"(?<![\w.])(?:127\.0\.0\.1|\[::1\]):[0-9]{1,5}(?![0-9])");

    /// <summary>
    /// A null content gives an empty result; blank lines are dropped and the traffic keys are
    /// discarded.
    /// </summary>
    internal static string Sanitize(string content, Regex nodeAddresses, MatchEvaluator maskNode) {
      // Recognize known event shapes and discard request targets and other
      // details. A path-like detail could otherwise carry secrets.
      return string.Join(Environment.NewLine, (content ?? "")
        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(line => SanitizeLine(line, nodeAddresses, maskNode, out _)));
    }

    /// <summary>
    /// Checks, in order: validation success, a failure marker or failure text, transport traffic,
    /// known startup messages, and finally a generic event line. trafficKey is set only for
    /// transport lines.
    /// </summary>
    internal static string SanitizeLine(
      string line,
      Regex nodeAddresses,
      MatchEvaluator maskNode,
      out string trafficKey) {
      trafficKey = null;
      var levelMatch = Level.Match(line);
      var lead = levelMatch.Success
        ? levelMatch.Groups[1].Value.ToLowerInvariant() + " "
        : "";
      var transportMatch = Transport.Match(line);
      var transport = transportMatch.Success
        ? "[" + transportMatch.Groups[1].Value.ToUpperInvariant() + "] [来源地址] → [目标地址]"
        : null;
      if (Contains(line, "test is successful"))
        return lead + "配置校验通过";
      // Mihomo formats its zap error text with this reserved prefix before the
      // human-readable reason. Preserve that marker only: earlier fields can
      // contain request targets, paths, credentials or local usernames.
      var marker = line.IndexOf(" error:", StringComparison.OrdinalIgnoreCase);
      // Text after the error marker is classified on its own; a line with a marker but no known
      // reason still gets the generic Mihomo error label.
      var failureSource = marker < 0 ? line : line.Substring(marker + " error:".Length);
      // Without a marker, transport lines are never classified as failures, so in the failure
      // branch below a transport line always has marker >= 0 for the Substring.
      var failure = marker < 0
        ? (transport == null ? Failure(line) : null)
        : Failure(failureSource) ?? "Mihomo 错误（详情已省略）";
      if (failure != null) {
        // Bind failures keep only the loopback endpoint, if present, and never a node or target.
        if (failure == "端口绑定失败")
          return lead + failure + LocalPort(line);
        // The node pattern is searched only in the text after the marker, and a match appears only
        // through the caller's mask.
        var node = nodeAddresses?.Match(failureSource);
        var target = node != null && node.Success ? " · 节点 " + maskNode(node) : "";
        if (transport == null)
          return lead + failure + target;
        // Keep failure classification at the front of the user-visible line and
        // extract known rule/outbound identifiers from bounded control text.
        var controlText = line.Substring(0, marker);
        // Example: "level=error [TCP] dial DIRECT x error: dial tcp y: i/o timeout" gives lead
        // "error ", route 直连, failure 连接超时 and stage TCP 建连, so the key is "TCP/直连/连接超时 · 阶段 TCP
        // 建连".
        var route = Outbound(DialRoute.Match(controlText));
        var stage = TimeoutStage(failure, transportMatch.Groups[1].Value, failureSource);
        trafficKey = transportMatch.Groups[1].Value.ToUpperInvariant() + "/" + (route ?? "未知出站") + "/" + failure + stage;
        return lead + transport + " · " + failure + target + RuleLabel(controlText) + (route == null ? "" : " · " + route) + stage;
      }
      if (transport != null) {
        // Extract the outbound from bounded metadata without exposing observed
        // request targets.
        var success = Outbound(Route.Match(line));
        // A transport line is keyed as connected only if it names an outbound or contains " using
        // " and its level is info or absent; anything else counts as an unclear result.
        if ((success != null || Contains(line, " using ")) && (!levelMatch.Success || lead == "info "))
          trafficKey = transportMatch.Groups[1].Value.ToUpperInvariant() + "/" + (success ?? "未知出站") + "/已连接";
        else
          trafficKey = transportMatch.Groups[1].Value.ToUpperInvariant() + "/未知出站/结果不明";
        return lead + transport + RuleLabel(line) + (success == null ? "" : " · " + success);
      }
      if (Contains(line, "Start initial configuration in progress"))
        return lead + "开始初始化配置";
      if (Contains(line, "Initial configuration complete"))
        return lead + "配置初始化完成";
      if (Contains(line, "RESTful API listening at:"))
        return lead + "本地控制 API 已监听" + LocalPort(line);
      if (Contains(line, "proxy listening at:"))
        return lead + "本地代理已监听" + LocalPort(line);
      if (Contains(line, "TUN") && Contains(line, "listening"))
        return lead + "TUN 已监听";
      // Unrecognized lines still produce an entry, so the line count and level are kept while the
      // content is omitted.
      return lead + "Mihomo 事件（详情已省略）";
    }

    static string RuleLabel(string context) {
      var match = Rule.Match(context);
      return match.Success ? " · 规则 " + match.Groups[1].Value : "";
    }

    /// <summary>
    /// A failed match has an empty group value, which maps to null; QuarirelNode with or without
    /// its hash suffix, and GLOBAL, are both shown as 代理.
    /// </summary>
    static string Outbound(Match route) {
      var value = route.Groups[1].Value.ToUpperInvariant();
      if (value == "QUARIRELDNS") return "DNS 通道";
      if (value == "DIRECT") return "直连";
      if (value.StartsWith("REJECT", StringComparison.Ordinal)) return "拒绝";
      return value == "GLOBAL" || value.StartsWith("QUARIREL", StringComparison.Ordinal) ? "代理" : null;
    }

    /// <summary>
    /// Only TCP timeouts get a stage; the detail is taken from after the error marker, so dial and
    /// read/write wording in the control text is not counted.
    /// </summary>
    static string TimeoutStage(string failure, string transport, string detail) {
      // Mihomo emits a generic timeout wrapper around both Go's dialer message
      // and later stream read/write diagnostics, so only check nested details.
      if (failure != "连接超时" || !transport.Equals("TCP", StringComparison.OrdinalIgnoreCase))
        return "";
      if (Contains(detail, "dial tcp") || Contains(detail, "connectex:"))
        return " · 阶段 TCP 建连";
      if (Contains(detail, "read tcp") || Contains(detail, "write tcp"))
        return " · 阶段 TCP 读写";
      return "";
    }

    // A known marker whose reason is not listed remains auditable without
    // leaking arbitrary error text or surfacing ordinary verbose activity.
    static string Failure(string line) {
      // The checks run in priority order and the first match wins: "tls handshake timeout"
      // contains "handshake" and is classified as TLS, not as a timeout.
      if (Contains(line, ": bind:") || Contains(line, "address already in use")
          || Contains(line, "端口被占用"))
        return "端口绑定失败";
      if (Contains(line, "dns resolve failed") || Contains(line, "no such host"))
        return "DNS 解析失败";
      if (Contains(line, "connection refused") || Contains(line, "actively refused"))
        return "连接被拒绝";
      if (Contains(line, "tls:") || Contains(line, "handshake") || Contains(line, "certificate"))
        return "TLS 或握手失败";
      if (Contains(line, "timeout") || Contains(line, "deadline exceeded"))
        return "连接超时";
      if (Contains(line, "network is unreachable") || Contains(line, "no route to host")
          || Contains(line, "unreachable network"))
        return "网络或路由不可达";
      if (Contains(line, "connection reset") || Contains(line, "forcibly closed")
          || Contains(line, "broken pipe"))
        return "连接被重置";
      if (Contains(line, "parse config") || Contains(line, "configuration file") || Contains(line, "yaml:"))
        return "配置校验失败";
      // Returns null when there is no error wording at all, so that SanitizeLine moves on to the
      // non-failure cases.
      return Contains(line, "error:") || Contains(line, "failed") ? "Mihomo 错误（详情已省略）" : null;
    }

    static string LocalPort(string line) {
      var match = LocalEndpoint.Match(line);
      return match.Success ? " · " + match.Value : "";
    }

    /// <summary>
    /// A case-insensitive ordinal search, so "Timeout" and "TIMEOUT" are treated the same.
    /// </summary>
    static bool Contains(string text, string value) { return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0; }
  }

  /// <summary>
  /// Fixed endpoints and build identity used elsewhere in the client.
  /// </summary>
  public static class Product {
    public const string Build = "1";
    public const string ConfigUrl="https://config.example/s.json";
    public const string RulesUrl="https://config.example/routing-rules.json";
    public const string VersionUrl="https://config.example/windows-client-info.json";
    internal const string EnlinkKey="REPLACE_WITH_ENLINK_KEY";
    public static string Version { get; } = typeof(Product).Assembly.GetName().Version.ToString(3);
    public static bool SupportsTun { get { return SupportsTunVersion(Environment.OSVersion.Version); } }
    /// <summary>
    /// TUN support is decided by the OS major version alone: 10 and above qualify.
    /// </summary>
    public static bool SupportsTunVersion(Version version) { return version.Major >= 10; }
  }
  public static class Validation {
    /// <summary>
    /// No BOM is emitted, and invalid bytes throw instead of being replaced with U+FFFD.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public static JObject Json(byte[] bytes) {
      // A leading BOM is removed after decoding. Dates stay as strings, nesting is limited to 64
      // levels, and duplicate property names are rejected.
      using (var reader = new StringReader(Utf8.GetString(bytes).TrimStart('\uFEFF')))
      using (var json = new Newtonsoft.Json.JsonTextReader(reader) {
        DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
        MaxDepth = 64
      })
      return JObject.Load(json, new Newtonsoft.Json.Linq.JsonLoadSettings {
        DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error,
      });
    }
    public static Uri Url(string value, bool httpsOnly = true, bool baseOnly = false) {
      Uri u; if(string.IsNullOrWhiteSpace(value)||value!=value.Trim()||!Uri.TryCreate(value,UriKind.Absolute,out u)
        ||u.Scheme!="https"&&(httpsOnly||u.Scheme!="http")||string.IsNullOrEmpty(u.Host)||u.UserInfo.Length>0||u.Fragment.Length>0
        ||baseOnly&&(u.AbsolutePath!="/"||u.Query.Length>0))throw new FormatException("地址格式无效"+(httpsOnly?"，必须使用 HTTPS":""));return u;
    }
    /// <summary>
    /// Expects input that is already trimmed and lowercase; IP literals, wildcards, ports, paths
    /// and a trailing dot are rejected before the labels are checked.
    /// </summary>
    public static string Domain(string input) {
      if(input.Length>253||input!=input.Trim()||input!=input.ToLowerInvariant()||input.EndsWith(".")||input.Contains("*")||input.Contains(":")||input.Contains("/"))throw new FormatException("域名规则格式无效");
      IPAddress ip; if(IPAddress.TryParse(input,out ip))throw new FormatException("域名规则不能是 IP");
      // GetAscii must return the input unchanged, so Unicode names are refused and only Punycode
      // passes; each label must be 1 to 63 letters, digits or inner hyphens.
      var ace=new IdnMapping().GetAscii(input); if(ace!=input||!ace.Split('.').All(p=>Regex.IsMatch(p,"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")))throw new FormatException("请输入有效的小写域名，国际化域名使用 Punycode");return input;
    }
    public static string Cidr(string input) {
      // Exactly one slash is required; the prefix may be up to 32 for IPv4 and up to 128 for IPv6.
      // The input is returned unchanged, not normalized.
      var p=input.Split('/'); IPAddress ip; int n; if(p.Length!=2||!IPAddress.TryParse(p[0],out ip)||!int.TryParse(p[1],out n)||n<0||n>(ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?32:128))throw new FormatException("IP 网段格式无效");return input;
    }
    /// <summary>
    /// Returns 64 uppercase hex characters of the SHA-256 of the UTF-8 bytes.
    /// </summary>
    public static string Hash(string value){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(value))).Replace("-","");}
    /// <summary>
    /// A value without an offset is read as UTC, and the result is always converted to offset zero.
    /// </summary>
    public static DateTimeOffset Date(string value){DateTimeOffset d;if(!DateTimeOffset.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out d))throw new FormatException("日期格式无效");return d;}
    public static string[] LocalDomains(string text) {
      // The 128 KiB limit is checked on the whole text before any parsing.
      if(Utf8.GetByteCount(text)>131072)throw new FormatException("自定义规则超过 128 KiB");
      var rules=text.Split(new[] {'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(s=>s.Trim().ToLowerInvariant()).Where(s=>s.Length>0).Select(LocalRule).Distinct().ToArray();
      if(rules.Length>1000)throw new FormatException("自定义规则超过 1000 个");
      return rules;
    }
    public static string LocalRule(string input) {
      var parts=input.Split('/'); IPAddress ip;
      if(!IPAddress.TryParse(parts[0],out ip))
      {
        if(parts.Length>1 || Regex.IsMatch(input, @"\A[0-9.]+\z"))
          throw new FormatException("自定义规则中的 IP 或网段格式无效");
        return Domain(input);
      }
      var v4=ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork;
      // Validate Mihomo's domain/CIDR DSL before a bad user entry reaches the
      // generated configuration. Reject CIDR text that IPAddress would silently
      // normalize (leading zeroes, brackets, zone/scope IDs) or mixed forms.
      if(parts.Length>2 || input.IndexOfAny(new[] {'%','[',']'})>=0
        || v4 && !Regex.IsMatch(parts[0], @"\A(?:0|[1-9][0-9]{0,2})(?:\.(?:0|[1-9][0-9]{0,2})){3}\z"))
        throw new FormatException("自定义规则中的 IP 或网段格式无效");
      // A single address is returned in the form IPAddress.ToString produces, not as typed.
      if(parts.Length==1)return ip.ToString();
      int n;
      // Prefixes with leading zeros such as "08" are refused even though int.TryParse would accept
      // them.
      if(!Regex.IsMatch(parts[1], @"\A(?:0|[1-9][0-9]{0,2})\z")
        || !int.TryParse(parts[1],out n) || n>(v4?32:128))
        throw new FormatException("自定义规则中的 IP 或网段格式无效");
      // Clear the host bits so the rule and the UI present the network address.
      var b=ip.GetAddressBytes();
      for(var i=0;i<b.Length;i++){var used=Math.Max(0,Math.Min(8,n-i*8));b[i]=(byte)(b[i]&(0xFF<<(8-used)));}
      return new IPAddress(b).ToString()+"/"+n;
    }
    /// <summary>
    /// A match must fall on a label boundary: "notexample.com" does not match "example.com".
    /// </summary>
    public static bool Suffix(string host, string suffix) { return host==suffix || host.EndsWith("."+suffix, StringComparison.Ordinal); }
    public static bool UnderAnySuffix(string host, HashSet<string> suffixes) {
      // Drops the leftmost label on each pass: "a.b.example.com" tests itself, then
      // "b.example.com", "example.com" and "com", and stops when no dot is left.
      while(true){ if(suffixes.Contains(host))return true; var i=host.IndexOf('.'); if(i<0)return false;host=host.Substring(i+1);}
    }
  }

  /// <summary>
  /// Holds a parsed domain configuration; origins, shop and website are base URLs with the trailing
  /// slash removed.
  /// </summary>
  public sealed class DomainConfig {
    public string[] Origins;
    public string Shop, Website, RulesUrl, WindowsVersionUrl;
    internal string[] DnsBackup = new string[0];
    static string ReadDnsBackupAddress(JToken entry) {
      // Ignore malformed or non-public entries instead of preventing an
      // otherwise valid domain/compatibility configuration from loading.
      if (entry.Type != JTokenType.String) return null;
      Uri uri;
      try { uri = Validation.Url((string)entry, true); }
      catch (FormatException) { return null; }
      // Only HTTPS on the default port, with a literal IPv4 host, path exactly /dns-query and no
      // query, is accepted.
      if (uri.HostNameType != UriHostNameType.IPv4 || !uri.IsDefaultPort
        || uri.AbsolutePath != "/dns-query" || uri.Query.Length > 0) return null;
      var b = IPAddress.Parse(uri.Host).GetAddressBytes();
      // Rejects 0/8, 10/8, 127/8, 224 and above, 100.64/10, 169.254/16, 172.16/12, 192.168/16 and
      // 198.18/15.
      if (b[0] == 0 || b[0] == 10 || b[0] == 127
        || b[0] >= 224
        || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
        || (b[0] == 169 && b[1] == 254)
        || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
        || (b[0] == 192 && b[1] == 168)
        || (b[0] == 198 && (b[1] == 18 || b[1] == 19))) return null;
      // The normalized absolute URI is returned, so spelling variants collapse before the caller
      // removes duplicates.
      return uri.AbsoluteUri;
    }
    public static DomainConfig Parse(byte[] bytes) {
      // The 256 KiB cap is checked before decoding.
      if (bytes.Length > 262144) throw new FormatException("域名配置超过上限");
      var json = Validation.Json(bytes);
      var origins = json["oU"] as JArray;
      // oU must be a JSON array of 1 to 32 entries; each entry is either a URL string or an object
      // with a url field.
      if (origins == null || origins.Count == 0 || origins.Count > 32) throw new FormatException("oU 必须是 1–32 个入口");
      var rules=json["rU"];
      // A missing or null rU falls back to Product.RulesUrl; any other non-string value is an
      // error.
      if (rules != null && rules.Type != JTokenType.String && rules.Type != JTokenType.Null) throw new FormatException("rU 必须是 HTTPS 地址");
      // A malformed Windows version URL is ignored rather than invalidating
      // the otherwise usable account, protocol and fallback origins.
      var windowsVersion = json["wv"] as JValue;
      string windowsVersionUrl = null;
      if (windowsVersion?.Type == JTokenType.String) {
        // A wv value must be a string and a valid HTTPS URL; otherwise it stays null.
        try { windowsVersionUrl = Validation.Url((string)json["wv"], true).AbsoluteUri; }
        catch (FormatException) {}
      }
      var backups = json["dnsBackup"] as JArray;
      // sU and jU are required: a missing value reaches Url as null and fails as a
      // FormatException. More than 8 dnsBackup entries drops the whole list instead of shortening
      // it.
      return new DomainConfig {
        Origins = origins.Select(t=>Validation.Url(t.Type==JTokenType.String?(string)t:(string)t["url"],false,true).AbsoluteUri.TrimEnd('/')).ToArray(),
        Shop=Validation.Url((string)json["sU"],false,true).AbsoluteUri.TrimEnd('/'),
        Website=Validation.Url((string)json["jU"],false,true).AbsoluteUri.TrimEnd('/'),
        WindowsVersionUrl=windowsVersionUrl,
        // A bounded optional active list. Invalid entries are ignored rather
        // than allowing malformed or duplicate emergency addresses to disable
        // the whole dynamic-domain core.
        DnsBackup = backups == null || backups.Count > 8 ? new string[0] : backups.Select(ReadDnsBackupAddress).Where(address => address != null).Distinct(StringComparer.Ordinal).ToArray(),
        RulesUrl = rules==null||rules.Type == JTokenType.Null ? Product.RulesUrl : Validation.Url((string)rules,true).AbsoluteUri};
    }
  }
}
