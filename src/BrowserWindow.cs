/*
 * A WinForms window that hosts WebView2 in one of two modes, chosen by whether an announcement
 * object is given. In renewal mode it browses the given URL with back, forward and refresh
 * buttons, and a status line that reports load timeouts and failures. In announcement mode it
 * renders the announcement's HTML or markdown as a fixed page with scripts off, and it sends
 * clicked links to the external browser. Initialize runs when the window is shown, unless the
 * window is a preview or has a renewal notice. If it fails, the fallback label takes the WebView's
 * place. The initializing flag and navigationId are shared between the refresh path, the
 * navigation handlers and the load timer.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    public sealed class BrowserWindow : Form
    {
        /// <summary>
        /// root is the folder under which a WebView2 user-data folder is created; url is where
        /// renewal mode navigates and what announcement mode uses as its base href.
        /// </summary>
        private readonly string root, url;
        /// <summary>
        /// Null selects renewal mode; otherwise its "date", "content" and "markdown" fields are
        /// read.
        /// </summary>
        private readonly JObject announcement;
        private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        private readonly Label fallback = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        /// <summary>
        /// These buttons are created in both modes but placed in the layout only in renewal mode.
        /// </summary>
        private readonly Button back = Ui.Button("后退", 72), forward = Ui.Button("前进", 72), refresh = Ui.Button("刷新", 72);
        private readonly Label pageStatus = new Label { AutoSize = true, Margin = new Padding(8, 10, 4, 0) };
        /// <summary>
        /// Created only in renewal mode without a renewal notice. The NavigationCompleted handler
        /// uses it without a null check, which holds because Initialize runs only in that case:
        /// Shown skips it and refresh is disabled otherwise.
        /// </summary>
        private readonly Timer pageLoadTimer;
        /// <summary>
        /// Raised only by the announcement close button, just before the window closes.
        /// </summary>
        public event Action Acknowledged;
        public BrowserWindow(string root, string url, string website, JObject announcement = null, bool preview = false, string renewalNotice = null)
        {
            this.root = root; this.url = url; this.announcement = announcement;
            Ui.Window(this); Text = announcement == null ? L.T("河对岸云服务") + " · " + L.T("官网续费") : L.T("网站公告") + " · " + (string)announcement["date"];
            ClientSize = announcement == null ? new System.Drawing.Size(2080, 1480) : new System.Drawing.Size(560, 370); MinimumSize = announcement == null ? new System.Drawing.Size(640, 480) : new System.Drawing.Size(420, 280);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Panel viewHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            view.Visible = false;
            viewHost.Controls.Add(view); viewHost.Controls.Add(fallback);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft };
            Button close = Ui.Button(announcement == null ? "关闭" : "我知道了", L.Chinese ? 100 : 115);
            // The event is copied to a local so a handler removed between the check and the call
            // cannot cause a null invocation.
            close.Click += delegate { if (announcement != null) { var acknowledged = Acknowledged; if (acknowledged != null) acknowledged(); } Close(); };
            buttons.Controls.Add(close);
            if (announcement == null)
            {
                FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(7), WrapContents = true };
                // Caps the status label's width so long messages wrap inside the panel. Math.Max
                // keeps the width at least 1 when the panel is narrow, and height 0 leaves height
                // unbounded.
                top.SizeChanged += delegate { pageStatus.MaximumSize = new System.Drawing.Size(Math.Max(1, top.ClientSize.Width - top.Padding.Horizontal - pageStatus.Margin.Horizontal), 0); };
                Button renewOnWebsite = Ui.Button("网页续费", L.Chinese ? 145 : 170);
                // On success the window closes; if the browser cannot be opened, the window stays
                // and shows the error in the status line.
                renewOnWebsite.Click += delegate { try { ExternalBrowser.Open(ExternalBrowser.Website(website)); Close(); } catch { pageStatus.Text = L.T("无法打开默认浏览器"); } };
                back.Enabled = forward.Enabled = false;
                // A renewal notice means no page is ever loaded, so refreshing is disabled.
                refresh.Enabled = renewalNotice == null;
                if (renewalNotice == null)
                {
                    pageLoadTimer = new Timer { Interval = 15000 };
                    // The timer stops itself, so the message appears once per start; the wording
                    // depends on whether WebView2 setup is still running.
                    pageLoadTimer.Tick += delegate { pageLoadTimer.Stop(); pageStatus.Text = L.T(initializing ? "续费窗口初始化时间较长，请稍等或关闭后重开。" : "页面加载超时，请点击「刷新」重试。"); };
                }
                back.Click += delegate { if (view.CoreWebView2 != null && view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); };
                forward.Click += delegate { if (view.CoreWebView2 != null && view.CoreWebView2.CanGoForward) view.CoreWebView2.GoForward(); };
                refresh.Click += async delegate { await RefreshPage(); };
                top.Controls.AddRange(new Control[] { back, forward, refresh, renewOnWebsite, pageStatus });
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(top, 0, 0); layout.Controls.Add(viewHost, 0, 1);
            }
            else
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(viewHost, 0, 0); layout.Controls.Add(buttons, 0, 1);
            }
            // The fallback label starts on top. The buttons panel is disposed in renewal mode
            // because it was never added to the layout.
            fallback.Text = renewalNotice ?? L.T("正在加载…"); Controls.Add(layout); if (announcement == null) buttons.Dispose(); fallback.BringToFront(); Theme.Apply(this);
            // With preview or a renewal notice, only the fallback label is ever shown.
            Shown += async delegate { if (!preview && renewalNotice == null) await Initialize(); };
            // The Dispose override below disposes the timer itself.
            FormClosed += delegate { if (pageLoadTimer != null) pageLoadTimer.Stop(); view.Dispose(); };
            Ui.CompleteWindow(this);
        }
        protected override void Dispose(bool disposing) { if (disposing && pageLoadTimer != null) pageLoadTimer.Dispose(); base.Dispose(disposing); }
        private void StartPageLoadTimer()
        {
            if (pageLoadTimer == null) return;
            pageStatus.Text = L.T("正在加载…");
            // Stop then Start restarts the full 15-second interval rather than continuing the old
            // one.
            pageLoadTimer.Stop();
            pageLoadTimer.Start();
        }
        private async Task RefreshPage()
        {
            if (initializing) return;
            CoreWebView2 core = view.CoreWebView2;
            // No core means an earlier setup failed, so refresh retries the whole setup.
            if (core == null) { await Initialize(); return; }
            try
            {
                // If nothing has loaded yet, it navigates to url; otherwise it reloads the current
                // page.
                if (string.IsNullOrEmpty(core.Source) || core.Source == "about:blank") core.Navigate(url);
                else core.Reload();
            }
            catch (Exception) { pageStatus.Text = L.T("页面加载失败，请检查网络后点击刷新。"); }
        }
        /// <summary>
        /// This is the navigation being timed. NavigationStarting restarts the timer only for a new
        /// id, so redirects in one navigation keep the same countdown, and NavigationCompleted
        /// ignores other ids.
        /// </summary>
        private ulong? navigationId;
        /// <summary>
        /// Blocks re-entry from Shown and from refresh, and is cleared in the finally block.
        /// </summary>
        private bool initializing;
        private async Task Initialize()
        {
            if (initializing) return; initializing = true; StartPageLoadTimer();
            try
            {
                // A fresh GUID folder, such as root\web-renewal\ followed by 32 hex digits, gives
                // every setup attempt its own profile.
                string data = Path.Combine(root, announcement == null ? "web-renewal" : "web-announcements", Guid.NewGuid().ToString("N"));
                // Chromium is started with a switch that bypasses any proxy.
                var env = await CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions("--no-proxy-server"));
                // The window may close during the await, so setup stops here if it has been
                // disposed.
                if (IsDisposed) return;
                await view.EnsureCoreWebView2Async(env);
                if (IsDisposed) return;
                CoreWebView2 core = view.CoreWebView2;
                // Turns off context menus, dev tools, host objects, web messages and the status
                // bar.
                core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreHostObjectsAllowed = false; core.Settings.IsWebMessageEnabled = false; core.Settings.IsStatusBarEnabled = false;
                // Every permission request is denied and every download is cancelled.
                core.PermissionRequested += delegate (object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.DownloadStarting += delegate (object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                // No new window is ever opened. A user-initiated request goes to the external
                // browser in announcement mode, or is validated and loaded in place in renewal
                // mode; if it throws, the request is dropped.
                core.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                    try
                    {
                        if (e.IsUserInitiated)
                        {
                            if (announcement != null) ExternalBrowser.Open(e.Uri);
                            else { Validation.Url(e.Uri, false, false); core.Navigate(e.Uri); }
                        }
                    }
                    catch { }
                };
                if (announcement == null)
                {
                    core.HistoryChanged += delegate { back.Enabled = core.CanGoBack; forward.Enabled = core.CanGoForward; };
                    core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e)
                    {
                        // Any URI that is not absolute http or https is cancelled before loading.
                        Uri candidate; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out candidate) || candidate.Scheme != "https" && candidate.Scheme != "http") { e.Cancel = true; return; }
                        if (navigationId != e.NavigationId) { navigationId = e.NavigationId; StartPageLoadTimer(); }
                    };
                    core.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        if (navigationId != e.NavigationId) return;
                        navigationId = null; pageLoadTimer.Stop();
                        // If reading the status code throws either exception, status stays 0 and
                        // only IsSuccess decides the outcome.
                        int status = 0; try { status = e.HttpStatusCode; } catch (NotImplementedException) { } catch (InvalidCastException) { }
                        // A WebView timeout, HTTP 408 or HTTP 504 shows the timeout message
                        // instead of the generic failure message.
                        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.Timeout || status == 408 || status == 504)
                        {
                            pageStatus.Text = L.T("页面加载超时，请点击「刷新」重试。");
                            return;
                        }
                        // For example, IsSuccess with status 404 shows the failure message, while
                        // status 200 clears the status line.
                        pageStatus.Text = e.IsSuccess && status < 400 ? "" : L.T("页面加载失败，请检查网络后点击刷新。");
                    };
                    core.Navigate(url);
                }
                else
                {
                    core.Settings.IsScriptEnabled = false;
                    // The first navigation that reports about:blank is allowed once. Every later
                    // navigation is cancelled, and user-initiated ones open externally.
                    bool initial = true;
                    core.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e)
                    {
                        if (initial && e.Uri == "about:blank") { initial = false; return; }
                        e.Cancel = true;
                        if (e.IsUserInitiated) try { ExternalBrowser.Open(e.Uri); } catch { }
                    };
                    string body = (string)announcement["content"];
                    // Without HTML content, the markdown is HTML-encoded and shown as wrapped
                    // preformatted text.
                    if (string.IsNullOrWhiteSpace(body)) body = "<pre style='white-space:pre-wrap'>" + WebUtility.HtmlEncode((string)announcement["markdown"]) + "</pre>";
                    // Removes script, iframe and form elements together with their contents, so
                    // "<p>a</p><script>x</script>" becomes "<p>a</p>".
                    body = Regex.Replace(body, "<(script|iframe|form)\\b[^>]*>[\\s\\S]*?</\\1\\s*>", "", RegexOptions.IgnoreCase);
                    // The trailing slash makes relative links resolve under url. The
                    // Content-Security-Policy permits only inline styles.
                    core.NavigateToString("<!doctype html><html><head><meta charset='utf-8'><base href='" + WebUtility.HtmlEncode(url.TrimEnd('/') + "/") + "'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; form-action 'none'; frame-src 'none'\"><style>body{font:16px 'Microsoft YaHei',sans-serif;padding:24px;line-height:1.8;color:#203248}a{color:#1768b5}</style></head><body>" + body + "</body></html>");
                }
                fallback.Visible = false; view.Visible = true; view.BringToFront();
            }
            catch
            {
                // If the window closed while setup was failing, there is nothing left to update.
                if (IsDisposed) return;
                if (pageLoadTimer != null) pageLoadTimer.Stop(); if (announcement == null) pageStatus.Text = L.T("页面加载失败，请检查网络后点击刷新。");
                view.Visible = false; fallback.Visible = true;
                // For announcements, the content is HTML-decoded and every tag is replaced by a
                // space, so the label shows plain text.
                fallback.Text = announcement == null ? (L.Chinese ? "无法打开内嵌续费窗口。\nWin7 需要 WebView2 Runtime 109；Win10/11 需要 WebView2 Runtime。\n可点击上方“网页续费”。" : "Unable to open the renewal browser.\nInstall WebView2 Runtime (version 109 for Windows 7).\nYou can also use Renew on Website.") : "无法打开公告浏览器。\n\n" + Regex.Replace(WebUtility.HtmlDecode((string)announcement["content"] ?? (string)announcement["markdown"] ?? ""), "<[^>]*>", " ");
                fallback.BringToFront();
            }
            finally { initializing = false; }
        }
    }
}
