// Stands in for the WebView2 control's CoreWebView2 (Microsoft.Web.WebView2.Core) off Windows:
// pages are fetched with HttpClient and shown as their title and text, whose links and form buttons
// (in brackets) can be clicked; history and the navigation events follow the real control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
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
            /// <summary>Body is the form a POST sends, null for GET.</summary>
            public string Uri, Html, Body;
        }

        private readonly TextBox page;
        private List<(int Start, int Length, Entry Target)> links = new List<(int, int, Entry)>();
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
        // The text view runs no script, so nothing asks for a permission, and its links open in
        // place rather than in a new window.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67

        internal CoreWebView2(CoreWebView2Environment environment, TextBox page)
        {
            this.page = page;
            page.MouseMove += (s, e) => page.Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.IBeam;
            page.MouseClick += (s, e) => { Entry target = e.Button == MouseButtons.Left && page.SelectionLength == 0 ? LinkAt(e.Location) : null; if (target != null) Run(target, null, true); };
            // Redirects are followed here so that each hop raises NavigationStarting.
            http = new HttpClient(new HttpClientHandler
            {
                UseProxy = !environment.NoProxy, CookieContainer = environment.Cookies, AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
        }

        private Entry LinkAt(System.Drawing.Point point)
        {
            int at = page.GetCharIndexFromPosition(point);
            return links.Where(link => at >= link.Start && at < link.Start + link.Length).Select(link => link.Target).FirstOrDefault();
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
        private async void Run(Entry target, int? offset, bool user = false)
        {
            ulong id = ++lastId;
            await Task.Yield();
            string uri = target.Uri, body = target.Body, text = null;
            var found = new List<(int, int, Entry)>();
            int status = 0;
            bool failed = false;
            var error = CoreWebView2WebErrorStatus.Unknown;
            CancellationTokenSource cancel = null;
            try
            {
                for (int hop = 0; ; hop++)
                {
                    if (closed) return;
                    var starting = new CoreWebView2NavigationStartingEventArgs(uri, id, user);
                    NavigationStarting?.Invoke(this, starting);
                    // A cancelled navigation leaves the current page and any earlier one in flight.
                    if (starting.Cancel) { error = CoreWebView2WebErrorStatus.OperationCanceled; break; }
                    if (cancel == null)
                    {
                        if (pending != null) pending.Cancel();
                        cancel = pending = new CancellationTokenSource();
                    }
                    if (target.Html != null) { text = Render(target.Html, true, null, found); break; }
                    if (uri == "about:blank") { text = ""; break; }
                    var address = new Uri(uri);
                    // Other schemes have no handler here: the navigation fails and the page stays.
                    if (address.Scheme != "http" && address.Scheme != "https") break;
                    // The request carries only the headers that HttpClient and its handler add, so
                    // it lacks the User-Agent and Accept headers that the browser behind the real
                    // WebView2 sends with every page.
                    using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, address)
                    {
                        Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")
                    })
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        status = (int)response.StatusCode;
                        var location = response.Headers.Location;
                        if (status >= 300 && status < 400 && location != null)
                        {
                            if (hop == 20) { status = 0; error = CoreWebView2WebErrorStatus.RedirectFailed; break; }
                            // The page a form post redirects to is fetched with GET, as 302 and 303 ask.
                            uri = new Uri(address, location).AbsoluteUri; body = null;
                            continue;
                        }
                        var content = response.Content.Headers;
                        string media = content.ContentType == null ? "text/html" : content.ContentType.MediaType;
                        bool html = media.Contains("html");
                        if (html || media.StartsWith("text/") || media.Contains("xml") || media.Contains("json"))
                        {
                            if (content.ContentDisposition == null || content.ContentDisposition.DispositionType != "attachment")
                            {
                                text = Render(await response.Content.ReadAsStringAsync(), html, address, found);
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
                status = 0; failed = true; found.Clear();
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
                links = found;
                var entry = new Entry { Uri = uri, Html = target.Html, Body = body };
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
            // File.Create replaces any file already in the Downloads folder with the same name,
            // whereas the browser behind WebView2 keeps the old file and saves the new one under a
            // numbered name.
            using (var file = File.Create(Path.Combine(folder, name)))
            using (var body = await response.Content.ReadAsStreamAsync())
                await body.CopyToAsync(file, 81920, token);
        }

        /// <summary>
        /// The title, a blank line, then the visible text with one line per block. Links, and the
        /// buttons of forms with nothing to fill in, become clickable ranges; they are marked while
        /// the text is built as \u0001 target \u0002 text \u0003 and shown in brackets.
        /// </summary>
        private static string Render(string source, bool html, Uri address, List<(int, int, Entry)> links)
        {
            string title = "";
            var targets = new List<Entry>();
            Func<Entry, string> mark = target => { targets.Add(target); return "\u0001" + (targets.Count - 1) + "\u0002"; };
            if (html)
            {
                var match = Regex.Match(source, "<title\\b[^>]*>([\\s\\S]*?)</title\\s*>", RegexOptions.IgnoreCase);
                if (match.Success) title = WebUtility.HtmlDecode(Regex.Replace(match.Groups[1].Value, "\\s+", " ")).Trim();
                source = Regex.Replace(source, "<!--[\\s\\S]*?-->|<(head|title|script|style|template)\\b[^>]*>[\\s\\S]*?</\\1\\s*>", "", RegexOptions.IgnoreCase);
                source = Regex.Replace(source, "<form\\b([^>]*)>([\\s\\S]*?)</form\\s*>", form =>
                {
                    string inner = form.Groups[2].Value;
                    var fields = Regex.Matches(inner, "<input\\b[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().Select(field => field.Value).ToList();
                    Uri action = Resolve(address, Attribute(form.Groups[1].Value, "action") ?? "");
                    if (action == null || fields.Any(field => !"hidden".Equals(Attribute(field, "type"), StringComparison.OrdinalIgnoreCase))) return inner;
                    string body = string.Join("&", fields.Where(field => Attribute(field, "name") != null)
                        .Select(field => Uri.EscapeDataString(Attribute(field, "name")) + "=" + Uri.EscapeDataString(Attribute(field, "value") ?? "")));
                    var target = "post".Equals(Attribute(form.Groups[1].Value, "method"), StringComparison.OrdinalIgnoreCase)
                        ? new Entry { Uri = action.AbsoluteUri, Body = body } : new Entry { Uri = new UriBuilder(action) { Query = body }.Uri.AbsoluteUri };
                    return Regex.Replace(inner, "<button\\b[^>]*>([\\s\\S]*?)</button\\s*>", button => mark(target) + " " + button.Groups[1].Value + " \u0003 ", RegexOptions.IgnoreCase);
                }, RegexOptions.IgnoreCase);
                source = Regex.Replace(source, "<a\\b([^>]*)>", a => { Uri to = Resolve(address, Attribute(a.Groups[1].Value, "href")); return to == null ? "" : mark(new Entry { Uri = to.AbsoluteUri }); }, RegexOptions.IgnoreCase);
                source = Regex.Replace(source, "</a\\s*>", "\u0003", RegexOptions.IgnoreCase);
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
            var text = new StringBuilder(title.Length == 0 ? "" : title + "\r\n\r\n");
            int open = -1, start = 0;
            foreach (Match part in Regex.Matches(string.Join("\r\n", lines).TrimEnd(), "\u0001(\\d+)\u0002|\u0003|[^\u0001\u0003]+"))
            {
                if (part.Value[0] == '\u0001') { open = int.Parse(part.Groups[1].Value); start = text.Length; text.Append('['); }
                else if (part.Value != "\u0003") text.Append(part.Value);
                else if (open >= 0) { text.Append(']'); links.Add((start, text.Length - start, targets[open])); open = -1; }
            }
            return text.ToString();
        }

        private static string Attribute(string tag, string name)
        {
            var match = Regex.Match(tag, "(?:^|\\s)" + name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) : null;
        }

        /// <summary>Only http and https targets can be followed; a page given as a string has no address to resolve against.</summary>
        private static Uri Resolve(Uri address, string reference)
        {
            Uri to;
            return reference != null && (address != null ? Uri.TryCreate(address, reference.Trim(), out to) : Uri.TryCreate(reference.Trim(), UriKind.Absolute, out to))
                && (to.Scheme == "http" || to.Scheme == "https") ? to : null;
        }
    }
}
