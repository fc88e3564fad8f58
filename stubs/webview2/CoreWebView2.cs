// Stands in for the WebView2 control's CoreWebView2 (Microsoft.Web.WebView2.Core) off Windows:
// pages are fetched with HttpClient and shown as their title and text; history and the navigation
// events follow the real control.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private sealed class Entry
        {
            public string Uri, Html;
        }

        private readonly TextBox page;
        private readonly HttpClient http;
        private readonly List<Entry> history = new List<Entry>();
        private int current = -1;
        private ulong lastId;
        private CancellationTokenSource pending;
        private bool closed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning disable 67
        // The text view runs no script and has nothing to click, so nothing asks for a permission
        // or a new window.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67

        internal CoreWebView2(CoreWebView2Environment environment, TextBox page)
        {
            this.page = page;
            // Redirects are followed here so that each hop raises NavigationStarting.
            http = new HttpClient(new HttpClientHandler
            {
                UseProxy = !environment.NoProxy, CookieContainer = environment.Cookies, AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
        }

        public string Source { get { return current < 0 ? "about:blank" : history[current].Uri; } }
        public bool CanGoBack { get { return current > 0; } }
        public bool CanGoForward { get { return current < history.Count - 1; } }

        public void Navigate(string uri)
        {
            Uri parsed;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out parsed)) throw new ArgumentException("The URI is not absolute.", nameof(uri));
            Run(new Entry { Uri = parsed.AbsoluteUri }, null);
        }

        public void NavigateToString(string htmlContent) { Run(new Entry { Uri = "about:blank", Html = htmlContent }, null); }
        public void Reload() { if (current >= 0) Run(history[current], 0); }
        public void GoBack() { if (CanGoBack) Run(history[current - 1], -1); }
        public void GoForward() { if (CanGoForward) Run(history[current + 1], 1); }

        internal void Close()
        {
            closed = true;
            if (pending != null) pending.Cancel();
            http.Dispose();
        }

        /// <summary>
        /// offset is null for a new history entry, else the entry's place relative to the current
        /// one when the navigation commits. Events are raised from the message loop, as the real
        /// control raises them after Navigate returns.
        /// </summary>
        private async void Run(Entry target, int? offset)
        {
            ulong id = ++lastId;
            await Task.Yield();
            string uri = target.Uri, text = null;
            int status = 0;
            bool failed = false;
            var error = CoreWebView2WebErrorStatus.Unknown;
            CancellationTokenSource cancel = null;
            try
            {
                for (int hop = 0; ; hop++)
                {
                    if (closed) return;
                    var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
                    NavigationStarting?.Invoke(this, starting);
                    // A cancelled navigation leaves the current page and any earlier one in flight.
                    if (starting.Cancel) { error = CoreWebView2WebErrorStatus.OperationCanceled; break; }
                    if (cancel == null)
                    {
                        if (pending != null) pending.Cancel();
                        cancel = pending = new CancellationTokenSource();
                    }
                    if (target.Html != null) { text = Render(target.Html, true); break; }
                    if (uri == "about:blank") { text = ""; break; }
                    var address = new Uri(uri);
                    // Other schemes have no handler here: the navigation fails and the page stays.
                    if (address.Scheme != "http" && address.Scheme != "https") break;
                    using (var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        status = (int)response.StatusCode;
                        var location = response.Headers.Location;
                        if (status >= 300 && status < 400 && location != null)
                        {
                            if (hop == 20) { status = 0; error = CoreWebView2WebErrorStatus.RedirectFailed; break; }
                            uri = new Uri(address, location).AbsoluteUri;
                            continue;
                        }
                        var content = response.Content.Headers;
                        string media = content.ContentType == null ? "text/html" : content.ContentType.MediaType;
                        bool html = media.Contains("html");
                        if (html || media.StartsWith("text/") || media.Contains("xml") || media.Contains("json"))
                        {
                            if (content.ContentDisposition == null || content.ContentDisposition.DispositionType != "attachment")
                            {
                                text = Render(await response.Content.ReadAsStringAsync(), html);
                                break;
                            }
                        }
                        // Anything not shown as a page becomes a download; the page stays.
                        var download = new CoreWebView2DownloadStartingEventArgs();
                        DownloadStarting?.Invoke(this, download);
                        if (!download.Cancel) await Save(response, address, cancel.Token);
                        error = CoreWebView2WebErrorStatus.ConnectionAborted;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                status = 0; failed = true;
                error = cancel != null && cancel.IsCancellationRequested ? CoreWebView2WebErrorStatus.OperationCanceled : ErrorOf(e);
                // Like the browser's error page, a failure is shown in place of the page.
                text = uri + "\r\n\r\n" + error + ": " + e.GetBaseException().Message;
            }
            if (closed) return;
            // A later navigation took over: this one ends without touching the page.
            if (cancel != null && cancel.IsCancellationRequested) text = null;
            if (text != null)
            {
                page.Text = text;
                page.Select(0, 0);
                var entry = new Entry { Uri = uri, Html = target.Html };
                if (offset == null)
                {
                    history.RemoveRange(current + 1, history.Count - current - 1);
                    history.Add(entry);
                    current++;
                }
                else
                {
                    current = Math.Max(0, Math.Min(history.Count - 1, current + offset.Value));
                    history[current] = entry;
                }
                HistoryChanged?.Invoke(this, null);
            }
            if (pending == cancel) pending = null;
            bool success = text != null && !failed && status < 400;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, success, status, error));
        }

        private static CoreWebView2WebErrorStatus ErrorOf(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                // HttpClient reports its own timeout as a cancellation of a token nobody else holds.
                if (e is TaskCanceledException || e is TimeoutException) return CoreWebView2WebErrorStatus.Timeout;
                var web = e as WebException;
                if (web != null)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                        case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.ReceiveFailure: return CoreWebView2WebErrorStatus.ConnectionAborted;
                    }
                }
                var socket = e as SocketException;
                if (socket != null)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.HostNotFound: case SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.ConnectionRefused: case SocketError.NetworkUnreachable: case SocketError.HostUnreachable: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionReset;
                        case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                    }
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>An uncancelled download goes to the user's Downloads folder, as the browser's does.</summary>
        private static async Task Save(HttpResponseMessage response, Uri address, CancellationToken token)
        {
            var disposition = response.Content.Headers.ContentDisposition;
            string name = disposition == null ? null : (disposition.FileNameStar ?? disposition.FileName);
            name = Path.GetFileName((name ?? "").Trim('"'));
            if (name.Length == 0) name = Path.GetFileName(address.LocalPath);
            if (name.Length == 0) name = "download";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            using (var file = File.Create(Path.Combine(folder, name)))
            using (var body = await response.Content.ReadAsStreamAsync())
                await body.CopyToAsync(file, 81920, token);
        }

        /// <summary>The title, a blank line, then the visible text with one line per block.</summary>
        private static string Render(string source, bool html)
        {
            string title = "";
            if (html)
            {
                var match = Regex.Match(source, "<title\\b[^>]*>([\\s\\S]*?)</title\\s*>", RegexOptions.IgnoreCase);
                if (match.Success) title = WebUtility.HtmlDecode(Regex.Replace(match.Groups[1].Value, "\\s+", " ")).Trim();
                source = Regex.Replace(source, "<!--[\\s\\S]*?-->|<(head|title|script|style|template)\\b[^>]*>[\\s\\S]*?</\\1\\s*>", "", RegexOptions.IgnoreCase);
                source = Regex.Replace(source, "<(br|hr|/?(p|div|li|ul|ol|tr|table|h[1-6]|pre|blockquote|section|article|header|footer|form|dt|dd))\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                source = Regex.Replace(source, "</t[dh]\\s*>", " ", RegexOptions.IgnoreCase);
                source = WebUtility.HtmlDecode(Regex.Replace(source, "<[^>]*>", ""));
            }
            var lines = new List<string>();
            foreach (string raw in source.Split('\n'))
            {
                string line = Regex.Replace(raw, "[\\s\\u00a0]+", " ").Trim();
                if (line.Length > 0 || lines.Count > 0 && lines[lines.Count - 1].Length > 0) lines.Add(line);
            }
            string text = string.Join("\r\n", lines).TrimEnd();
            return title.Length == 0 ? text : title + "\r\n\r\n" + text;
        }
    }
}
