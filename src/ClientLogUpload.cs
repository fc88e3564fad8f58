/*
 * Collects encrypted diagnostic log records from the data store, plus live logs from the tunnel
 * host when it is running. It trims them to a size budget, posts them as JSON to the server's logs
 * endpoint and returns the report id the server gives back. Capture gathers the live logs and
 * proxy state, then Snapshot merges them with the stored files, giving priority records their own
 * budget first. Send uploads the result, retries once with a shorter log on 413, and records 429
 * back-off in a dictionary keyed by URL. LogUploadDialog runs the sequence from a button and
 * offers an anonymous resend only after LogUploadInvalidToken.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    internal sealed class ClientLogUpload
    {
        /// <summary>
        /// Budgets are compared against string lengths, but IsCiphertext admits only ASCII lines,
        /// so for every kept record one character is one UTF-8 byte.
        /// </summary>
        private const int MaxLogBytes = 131072;
        private const int PriorityBytes = 16384;
        /// <summary>
        /// Accepts one or more base64 characters followed by at most two '=' characters; \A and \z
        /// anchor the whole value, so a trailing newline fails.
        /// </summary>
        private static readonly Regex CipherField = new Regex(@"\A[A-Za-z0-9+/]+={0,2}\z", RegexOptions.CultureInvariant);
        private readonly ITransport transport;
        private readonly DataStore store;
        private readonly string url;
        private readonly string bearer;
        /// <summary>
        /// Supplied by the caller, so any other instance given the same dictionary sees the same
        /// back-off deadline for this URL.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> retryAfter;

        /// <summary>
        /// True only when the bearer has non-whitespace text; Send sends the bearer only in that
        /// case.
        /// </summary>
        internal bool Authenticated { get { return !string.IsNullOrWhiteSpace(bearer); } }

        internal ClientLogUpload(ITransport transport, DataStore store, string origin, string bearer, ConcurrentDictionary<string, DateTimeOffset> retryAfter)
        {
            this.transport = transport;
            this.store = store;
            // The path begins with '/', so resolving it against the origin replaces any path the
            // origin already carries.
            url = new Uri(Validation.Url(origin, true, true), "/api/v2/logs").AbsoluteUri;
            this.bearer = bearer;
            this.retryAfter = retryAfter;
        }

        /// <summary>
        /// Tunnel query failures are recorded in currentState and the capture goes on with stored
        /// files; if the token is cancelled, the exception propagates instead.
        /// </summary>
        internal async Task<string> Capture(JObject currentState, CancellationToken token)
        {
            string activeTunLogs = null, activePriority = null;
            if (TunHostClient.Running)
            {
                try
                {
                    JObject response = await TunHostClient.Call(new JObject { ["action"] = "logs" }, token);
                    activeTunLogs = (string)response["logs"];
                    activePriority = (string)response["priority_logs"];
                    // The tunnel's diagnostics replace any "tun" value the caller put in the state
                    // object.
                    if (currentState != null) currentState["tun"] = response["diagnostics"];
                }
                catch (Exception error) when (!token.IsCancellationRequested)
                {
                    if (currentState != null) currentState["tun_log_query_error"] = NetworkDiagnostics.Failure(error);
                }
            }
            // Snapshot reads the store on a thread-pool thread; a token cancelled before the task
            // starts cancels it without running Snapshot.
            return await Task.Run(() => Snapshot(activeTunLogs, activePriority, currentState), token);
        }

        // Priority records get their own byte budget before the general diagnostics fill the rest.
        internal string Snapshot(string activeTunLogs, string activePriority = null, JObject currentState = null)
        {
            // Each file list runs from the previous file to the current one, so newer records come
            // last; SelectRecent walks from the end and therefore takes the newest records first.
            string mainLogs = EncryptedLogExport.ReadSnapshots(store, new[] { "diagnostics.previous.enc", "diagnostics.enc" }).ToString();
            // Non-blank live tunnel logs take the place of the stored tunnel file, and likewise
            // for the tunnel priority logs below.
            string tunLogs = string.IsNullOrWhiteSpace(activeTunLogs)
                ? EncryptedLogExport.ReadSnapshots(store, new[] { "tun-diagnostics.enc" }).ToString() : activeTunLogs;
            var priorityLogs = EncryptedLogExport.ReadSnapshots(store, new[] { "diagnostics-priority.previous.enc", "diagnostics-priority.enc" });
            string priorityTunLogs = string.IsNullOrWhiteSpace(activePriority)
                ? EncryptedLogExport.ReadSnapshots(store, new[] { "tun-diagnostics-priority.enc" }).ToString() : activePriority;
            // The proxy state is appended as the newest priority record, so it is selected first;
            // when every source is empty nothing is added and the snapshot stays empty, which Send
            // rejects.
            if (currentState != null && (mainLogs.Length > 0 || tunLogs.Length > 0 || priorityLogs.Length > 0 || priorityTunLogs.Length > 0))
                priorityLogs.Append(EncryptedLog.EncryptEntry("upload-proxy-state", currentState.ToString(Newtonsoft.Json.Formatting.None)));
            // The set is shared by both selections, so a record already taken into the priority
            // part is skipped in the primary part.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            string priority = SelectRecent(priorityLogs.ToString(), priorityTunLogs, PriorityBytes, seen);
            // One character is reserved for the newline that joins the two parts; for example, a
            // 16000-character priority part leaves 131072 - 16000 - 1 = 115071 for the primary
            // part.
            string primary = SelectRecent(mainLogs, tunLogs, MaxLogBytes - priority.Length - 1, seen);
            return primary.Length == 0 || priority.Length == 0 ? primary + priority : primary + "\n" + priority;
        }

        /// <summary>
        /// Walks both sources newest-first and takes one line from each per round, so main and
        /// tunnel records interleave by recency. Each kept line costs its length plus one
        /// separator, and the result comes back oldest-first.
        /// </summary>
        private static string SelectRecent(string main, string tun, int budget, System.Collections.Generic.HashSet<string> seen)
        {
            using (var first = Lines(main).Reverse().GetEnumerator())
            using (var second = Lines(tun).Reverse().GetEnumerator())
            {
                var records = new System.Collections.Generic.List<string>();
                int remaining = budget;
                while (remaining > 0)
                {
                    bool hasFirst = first.MoveNext(), hasSecond = second.MoveNext();
                    if (!hasFirst && !hasSecond) break;
                    foreach (string line in new[] { hasFirst ? first.Current : null, hasSecond ? second.Current : null })
                    {
                        // A line at least as long as the whole budget can never fit, so it is
                        // skipped and later lines are still tried; non-ciphertext and already-seen
                        // lines are skipped the same way.
                        if (line == null || line.Length >= budget || !IsCiphertext(line) || seen.Contains(line)) continue;
                        // A line that would fit an empty budget but not the remainder ends the
                        // selection; for example, with 100 left, a 120-character line stops it,
                        // and the other source's line in that round is not tried.
                        if (line.Length >= remaining) { remaining = 0; break; }
                        seen.Add(line);
                        records.Add(line);
                        remaining -= line.Length + 1;
                    }
                    // Stops once fewer than 64 characters remain instead of scanning on for tiny
                    // records.
                    if (remaining < 64) break;
                }
                // Reversing restores oldest-first order after the newest-first walk.
                records.Reverse(); return string.Join("\n", records);
            }
        }

        private static string[] Lines(string text)
        {
            // Splitting on both CR and LF with empty entries removed means CRLF endings yield no
            // blank lines.
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Accepts only an ASCII line that parses as a JSON object with exactly four properties:
        /// integer v equal to 1, and key, nonce and data as base64 strings. Only JsonException is
        /// turned into false.
        /// </summary>
        private static bool IsCiphertext(string line)
        {
            // Non-ASCII is rejected before parsing; this is also what makes character counts equal
            // byte counts in the budgets.
            if (line.Any(c => c > 127)) return false;
            try
            {
                JObject record = Validation.Json(Validation.Utf8.GetBytes(line));
                return record.Count == 4 && record["v"]?.Type == JTokenType.Integer && (string)record["v"] == "1"
                    && new[] { "key", "nonce", "data" }.All(field => record[field]?.Type == JTokenType.String && CipherField.IsMatch((string)record[field]));
            }
            catch (Newtonsoft.Json.JsonException) { return false; }
        }

        internal async Task<string> Send(string snapshot, bool anonymous, CancellationToken token, string deviceCode = null)
        {
            // A blank snapshot fails before any back-off check or network call.
            if (string.IsNullOrWhiteSpace(snapshot)) throw new ClientFailure("暂无日志", false, false);
            DateTimeOffset waiting;
            if (retryAfter.TryGetValue(url, out waiting))
            {
                // Rounds up, so 2.1 seconds left is reported as 3; an expired deadline gives zero
                // or less and is ignored without being removed.
                int seconds = (int)Math.Ceiling((waiting - DateTimeOffset.UtcNow).TotalSeconds);
                if (seconds > 0) throw RateLimited(seconds);
            }
            string authorization = anonymous || !Authenticated ? null : bearer;
            // The device code must be exactly four lowercase hex digits. It goes in as an
            // encrypted marker appended as the last line, after the oldest lines are cut to keep
            // the total within MaxLogBytes.
            if (authorization != null && deviceCode != null && Regex.IsMatch(deviceCode, @"\A[0-9a-f]{4}\z"))
            {
                string marker = EncryptedLog.EncryptEntry("log-export",
                    new JObject { ["device_code"] = deviceCode }.ToString(Newtonsoft.Json.Formatting.None)).TrimEnd('\r', '\n');
                string tail = Recent(snapshot, MaxLogBytes - marker.Length - 1);
                // If no whole line fits beside the marker, the marker is left out and the snapshot
                // is sent unchanged.
                if (tail.Length > 0) snapshot = tail + "\n" + marker;
            }
            var body = new JObject { ["platform"] = 1, ["app_version"] = Product.Version, ["log"] = snapshot };
            Reply response = await transport.SendJson(url, body, PriorityBytes, 20, token, authorization);
            // The single retry sends the newest part, capped at min(32768, half the UTF-8 byte
            // count). For example, 100000 bytes gives a target of 32768 and 40000 gives 20000. It
            // is sent only if that part is non-empty and actually shorter.
            if (response.Status == 413)
            {
                int target = Math.Min(32 * 1024, Validation.Utf8.GetByteCount(snapshot) / 2);
                string shorter = Recent(snapshot, target);
                if (shorter.Length > 0 && shorter.Length < snapshot.Length)
                {
                    body["log"] = shorter;
                    response = await transport.SendJson(url, body, PriorityBytes, 20, token, authorization);
                }
            }
            switch (response.Status)
            {
                case 201:
                    // A 201 counts only with integer status 1, code "ok" and a non-blank report_id
                    // without control characters; anything else falls through to the final
                    // failure.
                    JObject uploaded = Parse(response); JToken report = uploaded?["report_id"];
                    if (uploaded != null && uploaded["status"]?.Type == JTokenType.Integer && (long)uploaded["status"] == 1
                        && uploaded["code"]?.Type == JTokenType.String && (string)uploaded["code"] == "ok"
                        && report?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)report) && !((string)report).Any(char.IsControl)) return (string)report;
                    break;
                case 400: throw new ClientFailure("服务器拒绝了日志格式", false, false);
                case 401:
                    // Only a rejected bearer with code invalid_token raises LogUploadInvalidToken,
                    // the sole exception that makes the dialog offer an anonymous resend.
                    if (authorization != null && Parse(response)?["code"]?.ToString() == "invalid_token") throw new LogUploadInvalidToken();
                    throw new ClientFailure("日志上传未获授权", false, false);
                case 403: throw new ClientFailure("账号或设备状态异常，无法上传日志", false, false);
                case 413: throw new ClientFailure("日志仍然超过服务器大小限制", false, false);
                case 415: throw new ClientFailure("服务器不接受当前日志格式", false, false);
                case 429:
                    // A deadline is stored only for a positive Retry-After; without one the error
                    // is raised but later calls are not blocked.
                    if (response.RetryAfterSeconds > 0) retryAfter[url] = DateTimeOffset.UtcNow.AddSeconds(response.RetryAfterSeconds.Value);
                    throw RateLimited(response.RetryAfterSeconds);
                case 503: throw new ClientFailure("日志服务暂时不可用，请稍后重试", false, false);
            }
            throw new ClientFailure("服务器未返回有效的报告编号", false, false);
        }

        /// <summary>
        /// Keeps the last limit characters, moving the start to the next line boundary so no
        /// partial record is sent. For example, "aaa\nbbb" with limit 5 starts at 2, moves past the
        /// newline at 3, and returns "bbb". If no newline follows the cut, it returns "".
        /// </summary>
        private static string Recent(string snapshot, int limit)
        {
            if (snapshot.Length <= limit) return snapshot;
            int start = Math.Max(0, snapshot.Length - limit);
            if (start > 0 && snapshot[start - 1] != '\n')
            {
                start = snapshot.IndexOf('\n', start);
                if (start < 0) return "";
                ++start;
            }
            return snapshot.Substring(start);
        }

        private static ClientFailure RateLimited(int? seconds)
        {
            // Null or non-positive seconds give the generic message; a positive value is formatted
            // into the localized template.
            return new ClientFailure(seconds > 0 ? string.Format(CultureInfo.CurrentCulture,
                L.T("上传过于频繁，请在 {0} 秒后重试"), seconds.Value) : "上传过于频繁，请稍后重试", false, false);
        }

        private static JObject Parse(Reply response)
        {
            // Returns null for an empty body, invalid JSON or undecodable bytes, so callers treat
            // those like a missing field.
            if (response.Body == null || response.Body.Length == 0) return null;
            try { return Validation.Json(response.Body); }
            catch (Exception error) when (error is Newtonsoft.Json.JsonException || error is System.Text.DecoderFallbackException) { return null; }
        }
    }

    /// <summary>Only this credential-invalid outcome may offer an anonymous supplement.</summary>
    internal sealed class LogUploadInvalidToken : ClientFailure
    {
        internal LogUploadInvalidToken() : base("登录凭据无效或已过期", false, false) { }
    }

    internal static class LogUploadDialog
    {
        internal static async Task Show(System.Windows.Forms.Form form, System.Windows.Forms.Button button, Controller controller,
            CancellationToken token, Action<string> showReport = null)
        {
            string title = L.T("上传日志");
            string buttonText = button?.Text;
            // The button stays disabled for the whole flow, and the finally block restores its
            // text and state unless the form has been disposed.
            if (button != null) button.Enabled = false;
            try
            {
                // The upload is created before the confirmation, so a failure there is shown
                // through the error message box below.
                ClientLogUpload upload = controller.CreateLogUpload();
                string confirm = L.T("诊断日志发送给支持团队。");
                if (!Confirm(form, title, confirm)) return;
                if (button != null) button.Text = L.T("正在上传…");
                JObject proxyState = await controller.DiagnosticProxyState(token);
                string snapshot = await upload.Capture(proxyState, token);
                string deviceCode = null;
                // A device code is read only when a bearer exists, because Send ignores it for
                // unauthenticated uploads.
                if (upload.Authenticated)
                {
                    try { deviceCode = await controller.ReadDeviceSuffixAsync(); }
                    catch (Exception) { /* diagnostics correlation must never block a log upload */ }
                }
                string report;
                try
                {
                    report = await upload.Send(snapshot, false, token, deviceCode);
                }
                catch (LogUploadInvalidToken)
                {
                    // If the form was closed during the upload, the flow ends silently rather than
                    // prompting on a disposed owner.
                    if (form.IsDisposed || !Confirm(form, title,
                        L.T("登录凭据无效或已过期。可以重新登录，或现在匿名发送。是否匿名发送？"))) return;
                    // The anonymous resend reuses the captured snapshot and sends no device code.
                    report = await upload.Send(snapshot, true, token);
                }
                if (!form.IsDisposed)
                {
                    if (showReport != null) showReport(report);
                    else using (var result = new LogUploadResult(report)) result.ShowDialog(form);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                // ClientFailure messages are shown after localization; any other error gets a
                // generic message asking the user to check the network.
                if (!form.IsDisposed) System.Windows.Forms.MessageBox.Show(form,
                    L.T(error is ClientFailure ? error.Message : "日志上传失败，请检查网络后重试"),
                    title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            finally
            {
                if (!form.IsDisposed && button != null)
                {
                    button.Enabled = true;
                    button.Text = buttonText;
                }
            }
        }

        /// <summary>
        /// Button2 makes No the default, so pressing Enter does not send or resend the logs.
        /// </summary>
        private static bool Confirm(System.Windows.Forms.Form form, string title, string prompt)
        {
            return System.Windows.Forms.MessageBox.Show(form, prompt, title,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes;
        }

        /// <summary>
        /// Copies through the supplied delegate, or through the clipboard when none is given. A
        /// clipboard ExternalException shows a message and returns false, so the caller keeps its
        /// window open.
        /// </summary>
        internal static bool CopyReport(System.Windows.Forms.Form form, string report, Action<string> copy = null)
        {
            try
            {
                (copy ?? new Action<string>(System.Windows.Forms.Clipboard.SetText))(report);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                System.Windows.Forms.MessageBox.Show(form, L.T("暂时无法复制，请重试"), L.T("上传日志"),
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return false;
            }
        }
    }

    /// <summary>
    /// A fixed dialog with the message, a read-only box holding the report id, and a copy button. A
    /// successful copy sets DialogResult, which closes the modal dialog; a failed copy leaves it
    /// open.
    /// </summary>
    internal sealed class LogUploadResult : System.Windows.Forms.Form
    {
        internal LogUploadResult(string report, Action<string> copy = null)
        {
            Ui.Window(this); Text = L.T("上传日志");
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MinimizeBox = ShowInTaskbar = MaximizeBox = false; ClientSize = new System.Drawing.Size(440, 160);
            var layout = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(20, 13, 20, 14), ColumnCount = 1 };
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            // The middle row takes all the remaining height, so the report box sits between the
            // auto-sized message row and the button row.
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100)); layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            var text = Ui.Label("日志已上传。联系支持时请提供报告编号。"); text.MaximumSize = new System.Drawing.Size(390, 0);
            var reportBox = new System.Windows.Forms.TextBox { Text = report, ReadOnly = true, Dock = System.Windows.Forms.DockStyle.Top, Margin = new System.Windows.Forms.Padding(4, 8, 4, 0) };
            var copyButton = Ui.Button("复制", 100); copyButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            copyButton.Click += (sender, args) => { if (LogUploadDialog.CopyReport(this, report, copy)) DialogResult = System.Windows.Forms.DialogResult.OK; };
            layout.Controls.Add(text, 0, 0); layout.Controls.Add(reportBox, 0, 1); layout.Controls.Add(copyButton, 0, 2); Controls.Add(layout);
            AcceptButton = copyButton; Theme.Apply(this); Theme.Primary(copyButton); Ui.CompleteWindow(this);
        }
    }
}
