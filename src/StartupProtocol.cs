/*
 * Checks a locally started core process during startup and manages the per-user Windows Run
 * registration. StartupApiProbe sends one raw HTTP/1.0 GET to the loopback API port and parses the
 * headers and body by hand within size limits. It then checks that the body's "now" value equals
 * the expected selection, and reports a timing object from its finally block. StartupBudget turns
 * log lines and port ownership into phase marks and computes the remaining startup time, with a
 * lock guarding the shared state. StartupRegistration reads and writes the Run value, and
 * StartupCheckBox mirrors it by re-reading after each change through the Changed event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel {
  internal static class StartupApiProbe {
    /// <summary>
    /// Runs the connect, response-headers, response-body and validate-selection steps in order.
    /// phase and field track the current step so the catch block can name the failed step and fill
    /// in its missing duration. Cancellation closes the socket through the token registration, so a
    /// pending connect or read fails, and the catch then throws OperationCanceledException.
    /// </summary>
    internal static async Task Confirm(int port, string secret,
      string selection, int attempt, int budget, CancellationToken token,
      Action<JObject> report) {
      var watch = Stopwatch.StartNew();
      // Durations start as null, so a step that never began stays null in the report.
      var timing = new JObject {
        ["attempt"] = attempt,
        ["api_port"] = port,
        ["budget_ms"] = budget,
        ["connect_ms"] = null,
        ["headers_ms"] = null,
        ["body_ms"] = null
      };
      var phase = "connect";
      string field = "connect_ms";
      // started marks the beginning of the current step; it stays 0 during connect, so connect_ms
      // counts from the stopwatch start.
      long started = 0;
      using (var socket = new TcpClient(AddressFamily.InterNetwork)) {
        using (token.Register(socket.Close)) {
          try {
            await socket.ConnectAsync(IPAddress.Loopback, port)
              .ConfigureAwait(false);
            timing[field] = watch.ElapsedMilliseconds;
            started = watch.ElapsedMilliseconds;
            phase = "response-headers";
            field = "headers_ms";
            using (var stream = socket.GetStream()) {
              // HTTP/1.0 with Connection: close makes the server end the body by closing, which
              // lets the body loop treat a zero-byte read as the end when no Content-Length is
              // sent.
              var request = Encoding.ASCII.GetBytes(
                "GET /proxies/Quarirel HTTP/1.0\r\nHost: 127.0.0.1:" + port +
                "\r\nAuthorization: Bearer " + secret +
                "\r\nConnection: close\r\n\r\n");
              await stream.WriteAsync(request, 0, request.Length, token)
                .ConfigureAwait(false);
              var buffer = new byte[8192];
              using (var received = new MemoryStream()) {
                var bodyOffset = 0;
                // A found offset is at least 4, so 0 safely means the blank line ending the
                // headers has not arrived yet.
                while (bodyOffset == 0) {
                  var read = await stream.ReadAsync(buffer, 0, buffer.Length, token)
                    .ConfigureAwait(false);
                  if (read == 0) {
                    throw new IOException("Core API closed before sending response headers");
                  }
                  var old = (int)received.Length;
                  received.Write(buffer, 0, read);
                  byte[] data = received.GetBuffer();
                  // The scan restarts three bytes before the previous end so a terminator split
                  // across reads is still found: with old = 10 and bytes 7 to 9 holding CR LF CR,
                  // the scan starts at 7. GetBuffer can be longer than Length, so the loop is
                  // bounded by received.Length.
                  for (var i = Math.Max(0, old - 3); i + 3 < received.Length; i++) {
                    if (data[i] == 13 && data[i + 1] == 10 &&
                      data[i + 2] == 13 && data[i + 3] == 10) {
                      bodyOffset = i + 4;
                      break;
                    }
                  }
                  // The 32 KiB limit applies to the header end once found, otherwise to everything
                  // read so far, so headers that never end are cut off.
                  if ((bodyOffset == 0 ? received.Length : bodyOffset) > (32L << 10)) {
                    throw new IOException("Core API response headers exceed limit");
                  }
                }
                timing[field] = watch.ElapsedMilliseconds - started;
                var header = Encoding.ASCII.GetString(received.GetBuffer(), 0, bodyOffset)
                  .Split(new[] { "\r\n" }, StringSplitOptions.None);
                // A status line such as "HTTP/1.1 200 OK" gives status[1] = "200".
                var status = header[0].Split(' ');
                int coreStatus;
                if (status.Length < 2 || !int.TryParse(status[1], out coreStatus)) {
                  throw new IOException("Invalid core API HTTP status");
                }
                timing["http_status"] = coreStatus;
                if (coreStatus != 200) {
                  throw new IOException("Core API GET proxies HTTP " + coreStatus);
                }
                started = watch.ElapsedMilliseconds;
                phase = "response-body";
                field = "body_ms";
                // -1 means no Content-Length was sent, so the body is read until the server
                // closes.
                int length = -1;
                foreach (var line in header) {
                  if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("Unexpected core API transfer encoding");
                  }
                  if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) {
                    // 15 is the length of "Content-Length:"; with repeated headers the last one
                    // wins.
                    if (!int.TryParse(line.Substring(15).Trim(), out length) || length < 0) {
                      throw new IOException("Invalid core API content length");
                    }
                  }
                }
                // 8 << 20 is 8 MiB.
                if (length > (8 << 20)) {
                  throw new IOException("Core API response exceeds limit");
                }
                // Body bytes that arrived with the headers already count toward the length.
                while (length < 0 || received.Length - bodyOffset < length) {
                  var read = await stream.ReadAsync(buffer, 0, buffer.Length, token)
                    .ConfigureAwait(false);
                  if (read == 0) {
                    break;
                  }
                  // The check comes before the write, so the buffer never grows past the limit.
                  if (received.Length - bodyOffset + read > (8 << 20)) {
                    throw new IOException("Core API response exceeds limit");
                  }
                  received.Write(buffer, 0, read);
                }
                int bodyLength = (int)received.Length - bodyOffset;
                // Both a close before the declared length and bytes beyond it fail here.
                if (length >= 0 && length != bodyLength) {
                  throw new IOException("Incomplete core API response body");
                }
                timing[field] = watch.ElapsedMilliseconds - started;
                phase = "validate-selection";
                field = null;
                var body = new byte[bodyLength];
                Buffer.BlockCopy(received.GetBuffer(), bodyOffset, body, 0, bodyLength);
                string now = (string)Validation.Json(body)["now"];
                // The comparison is exact and ordinal.
                if (now != selection) {
                  throw new IOException("Core did not confirm the requested selection");
                }
                // Cancellation after the last read still counts as a failure, not "ready".
                token.ThrowIfCancellationRequested();
                timing["result"] = "ready";
              }
            }
          } catch (Exception ex) {
            // Records the duration of the interrupted step unless it had already finished;
            // validate-selection has no duration field.
            if (field != null && timing[field].Type == JTokenType.Null) {
              timing[field] = watch.ElapsedMilliseconds - started;
            }
            timing["failed_phase"] = phase;
            // Gives "cancelled" when the token fired, otherwise the exception type name such as
            // "IOException".
            timing["result"] = token.IsCancellationRequested ? "cancelled" : ex.GetType().Name;
            token.ThrowIfCancellationRequested();
            // Socket errors are wrapped, so connection failures also surface as IOException.
            if (ex is SocketException) {
              throw new IOException("Core API socket failure", ex);
            }
            throw;
          } finally {
            // Running in finally means the timing is reported on success, failure and cancellation
            // alike.
            timing["total_ms"] = watch.ElapsedMilliseconds;
            report(timing);
          }
        }
      }
    }
  }

  internal sealed class StartupState {
    internal long Elapsed;
    internal long Idle;
    internal long Remaining;
    internal int Version;
    internal string Phase;
  }

  /// <summary>
  /// Each phase owns one bit: bits 0 to 3 for the four log markers in array order, 16 and 32 for
  /// port ownership. Only the first mark of a bit updates phase, last and version, so repeated
  /// lines don't reset the idle clock.
  /// </summary>
  internal sealed class StartupBudget {
    private static readonly string[] Markers = {
      "Start initial configuration in progress",
      "Initial configuration complete",
      "RESTful API listening at:",
      "Mixed(http+socks) proxy listening at:"
    };
    private static readonly string[] Names = {
      "configuration-start", "configuration-complete",
      "api-listening", "proxy-listening"
    };
    private readonly object gate = new object();
    private readonly Func<long> now;
    private readonly int idleLimit;
    private readonly int totalLimit;
    private readonly string apiBindFailure;
    private readonly string proxyBindFailure;
    private string phase = "process-start";
    private int phases, version, bindFailed;
    private long last;

    /// <summary>
    /// A supplied clock replaces the default stopwatch, which starts at construction. The
    /// bind-failure texts embed the given ports.
    /// </summary>
    internal StartupBudget(int idleLimit, int totalLimit, Func<long> clock = null,
      int apiPort = 0, int proxyPort = 0) {
      this.idleLimit = idleLimit;
      this.totalLimit = totalLimit;
      apiBindFailure = "msg=\"External controller listen error: listen tcp " +
        "127.0.0.1:" + apiPort + ": bind:";
      proxyBindFailure = "msg=\"Start Mixed(http+socks) server error: listen tcp " +
        "127.0.0.1:" + proxyPort + ": bind:";
      var watch = Stopwatch.StartNew();
      now = clock ?? (() => watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// bindFailed is written and read through Volatile, outside the lock.
    /// </summary>
    internal bool BindFailed => Volatile.Read(ref bindFailed) != 0;

    internal void Observe(string line) {
      if (line == null) {
        return;
      }
      // A bind failure needs an error-level line containing the exact listen-error message for the
      // configured API or proxy port.
      if (line.Contains("level=error") &&
        (line.Contains(apiBindFailure) || line.Contains(proxyBindFailure))) {
        Volatile.Write(ref bindFailed, 1);
        return;
      }
      if (!line.Contains("level=info")) {
        return;
      }
      for (int i = 0; i < Markers.Length; i++) {
        // The msg=" prefix requires the marker to begin the message text, and only the first
        // matching marker is marked.
        if (line.IndexOf("msg=\"" + Markers[i], StringComparison.Ordinal) >= 0) {
          Mark(1 << i, Names[i]);
          return;
        }
      }
    }

    internal void ObservePorts(PortOwners owners, int pid) {
      // Ownership counts only when pid is the sole owner of the port.
      if (owners.ProxyTcp.Count == 1 && owners.ProxyTcp.Contains(pid)) {
        Mark(16, "proxy-port-owned");
      }
      if (owners.ApiTcp.Count == 1 && owners.ApiTcp.Contains(pid)) {
        Mark(32, "api-port-owned");
      }
    }

    private void Mark(int bit, string name) {
      lock (gate) {
        if ((phases & bit) != 0) {
          return;
        }
        phases |= bit;
        phase = name;
        last = now();
        ++version;
      }
    }

    /// <summary>
    /// Before any mark only the total limit applies. Example: with idleLimit 5000, totalLimit
    /// 30000, elapsed 12000 and the last mark at 9000, idle is 3000 and Remaining is min(2000,
    /// 18000) = 2000.
    /// </summary>
    internal StartupState Read() {
      lock (gate) {
        var elapsed = now();
        var idle = elapsed - last;
        return new StartupState {
          Elapsed = elapsed,
          Idle = idle,
          Phase = phase,
          Version = version,
          Remaining = version == 0
            ? totalLimit - elapsed
            : Math.Min(idleLimit - idle, totalLimit - elapsed)
        };
      }
    }
  }

  /// <summary>
  /// Owns the per-user startup registration and its one-way interface refresh.
  /// </summary>
  public sealed class StartupRegistration {
    private const string ValueName = "QuarirelCloud";
    internal const string LaunchArgument = "--windows-startup";
    private readonly string keyPath;
    private readonly string command;
    private readonly string legacyCommand;

    public event Action Changed;

    /// <summary>
    /// command is the quoted full path plus the launch argument; legacyCommand is the quoted path
    /// alone.
    /// </summary>
    public StartupRegistration(string executable,
      string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Run") {
      this.keyPath = keyPath;
      legacyCommand = "\"" + Path.GetFullPath(executable) + "\"";
      command = legacyCommand + " " + LaunchArgument;
    }

    public bool Enabled {
      get {
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath)) {
          var value = key?.GetValue(ValueName) as string;
          // Either form counts as enabled, compared case-insensitively.
          return string.Equals(value, command, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, legacyCommand, StringComparison.OrdinalIgnoreCase);
        }
      }
    }

    /// <summary>
    /// Rewrites the value only when it equals the legacy command, leaving other values and a
    /// missing key untouched.
    /// </summary>
    internal void UpgradeLegacyCommand() {
      using (var key = Registry.CurrentUser.OpenSubKey(keyPath, true)) {
        if (string.Equals(key?.GetValue(ValueName) as string, legacyCommand,
            StringComparison.OrdinalIgnoreCase)) {
          key.SetValue(ValueName, command, RegistryValueKind.String);
        }
      }
    }

    public void SetEnabled(bool enabled) {
      if (enabled) {
        using (var key = Registry.CurrentUser.CreateSubKey(keyPath)) {
          key.SetValue(ValueName, command, RegistryValueKind.String);
        }
      } else {
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath, true)) {
          // A missing key is skipped, and false keeps DeleteValue from throwing when the value is
          // absent.
          key?.DeleteValue(ValueName, false);
        }
      }
      // Changed fires only after a successful write; an exception skips it.
      Changed?.Invoke();
    }
  }

  public sealed class StartupCheckBox : System.Windows.Forms.CheckBox {
    private readonly StartupRegistration registration;
    private readonly Action<string> reportError;
    /// <summary>
    /// Set while RefreshValue assigns Checked, so loading the current state doesn't write it back.
    /// </summary>
    private bool refreshing;

    public StartupCheckBox(StartupRegistration registration, Action<string> reportError) {
      this.registration = registration;
      this.reportError = reportError;
      Text = L.T("开机自启");
      AutoSize = true;
      RefreshValue();
      registration.Changed += RefreshValue;
      CheckedChanged += (s, e) => {
        if (refreshing) {
          return;
        }
        try {
          // On success, Changed calls RefreshValue, which re-reads the registry into the box.
          registration.SetEnabled(Checked);
        } catch {
          // Restores the box to the actual registry state before reporting the error.
          RefreshValue();
          reportError?.Invoke(L.T("开机自启设置失败，请重试"));
        }
      };
    }

    private void RefreshValue() {
      refreshing = true;
      try {
        Checked = registration.Enabled;
        Enabled = true;
      } catch {
        // If the registry can't be read, the box shows unchecked and disabled.
        Checked = false;
        Enabled = false;
      } finally {
        refreshing = false;
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        // Unsubscribing stops the registration from calling into the disposed control.
        registration.Changed -= RefreshValue;
      }
      base.Dispose(disposing);
    }
  }
}
