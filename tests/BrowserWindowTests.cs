/*
 * Runs a real BrowserWindow on its own STA thread against a local HttpListener, and checks how
 * ExternalBrowser builds and checks addresses. The window test reserves a free loopback port and
 * opens the window on the renewal address before the server listens. It then reacts to each change
 * of the button row's status label. The first failure starts the server and presses refresh, the
 * next success navigates to a second page, and the one after that presses back. The last change
 * records the shown text and the forward button's state. The outer thread only waits on Join and
 * asserts afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    // Windows need a display (the suite runs under xvfb-run); Mono's WinForms wants one UI thread
    // at a time, so window tests share this collection.
    [Collection("Display")]
    public class BrowserWindowTests
    {
        /// <summary>
        /// Depth-first: returns root itself when it matches, otherwise the first match in child
        /// order, or null when nothing in the tree matches.
        /// </summary>
        static Control Find(Control root, Func<Control, bool> match)
        {
            if (match(root)) return root;
            return root.Controls.Cast<Control>().Select(child => Find(child, match)).FirstOrDefault(found => found != null);
        }

        [Fact]
        public void RenewalPageFailsRefreshesAndGoesBack()
        {
            // Binding port 0 makes the OS pick a free port, which is read and released at once so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), site = "http://127.0.0.1:" + port;
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(site + "/");
                // Declared null first so the lambda can name itself: each callback re-arms
                // BeginGetContext before answering, so every later request is served too.
                AsyncCallback serve = null;
                serve = result =>
                {
                    var context = server.EndGetContext(result); server.BeginGetContext(serve, null);
                    // The page echoes the request path and token, so the text view shows which
                    // address was really loaded, e.g. /user/shop and token=t1.
                    var page = Encoding.UTF8.GetBytes("<title>续费</title><h1>" + context.Request.Url.AbsolutePath + "</h1><p>token=" + context.Request.QueryString["token"] + "</p>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                };
                // Written on the UI thread and read only after Join has returned.
                var statuses = new List<string>(); string shown = null; bool forward = false;
                // One window does it all: Mono's WinForms resumes awaits only on the first UI thread of a run.
                var ui = new Thread(() =>
                {
                    var window = new BrowserWindow(root, ExternalBrowser.Renewal(site, "t1"), site);
                    // A WinForms timer ticks on the UI thread; after 20 s it closes the window, so
                    // a stuck sequence still ends Application.Run before the 30 s Join.
                    var timeout = new System.Windows.Forms.Timer { Interval = 20000 };
                    timeout.Tick += delegate { window.Close(); };
                    window.Shown += delegate
                    {
                        // The status label is the one in the button row; loading sets it, success clears it.
                        var label = (Label)Find(window, c => c is Label && c.Parent is FlowLayoutPanel);
                        var view = (WebView2)Find(window, c => c is WebView2);
                        Func<string, Button> button = text => (Button)Find(window, c => c is Button && c.Text == L.T(text));
                        label.TextChanged += delegate
                        {
                            // Skipping the loading text keeps only outcomes in statuses: the
                            // failure message, then an empty string for each later success.
                            if (label.Text == L.T("正在加载…")) return;
                            statuses.Add(label.Text);
                            // The server comes up and refresh loads the page; then a second page, and back to the first.
                            if (statuses.Count == 1) { server.Start(); server.BeginGetContext(serve, null); button("刷新").PerformClick(); return; }
                            if (statuses.Count == 2) { view.CoreWebView2.Navigate(site + "/next"); return; }
                            if (statuses.Count == 3) { button("后退").PerformClick(); return; }
                            // Reached on the fourth outcome, after back has loaded the first page
                            // again.
                            shown = Find(view, c => c is TextBox).Text;
                            forward = button("前进").Enabled;
                            window.Close();
                        };
                        timeout.Start();
                    };
                    Application.Run(window);
                    timeout.Dispose();
                });
                // WinForms controls need a single-threaded apartment.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // Join returns false if the thread still runs after 30 s, which fails the test.
                Assert.True(ui.Join(30000));
                // Failure while the server was down, then success after refresh, after the
                // navigation and after going back.
                Assert.Equal(new[] { L.T("页面加载失败，请检查网络后点击刷新。"), "", "", "" }, statuses);
                Assert.Contains("/user/shop", shown);
                Assert.Contains("token=t1", shown);
                // Going back leaves a page to go forward to.
                Assert.True(forward);
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void RenewalAndWebsiteAddressesAreCheckedAndEscaped()
        {
            // The token is percent-escaped, '+', '&' and '=' becoming %2B, %26 and %3D, so it
            // stays one query value; a bare origin gains a trailing slash.
            Assert.Equal("https://shop.example/user/shop?token=a%2Bb%26c%3D", ExternalBrowser.Renewal("https://shop.example", "a+b&c="));
            Assert.Equal("http://site.example/", ExternalBrowser.Website("http://site.example"));
            // An origin that already has a path is refused.
            Assert.Throws<FormatException>(() => ExternalBrowser.Renewal("https://shop.example/pay", "t"));
            // Only http and https schemes are accepted.
            Assert.Throws<FormatException>(() => ExternalBrowser.Website("ftp://site.example"));
            // Anything but http(s) never reaches the system's opener.
            Assert.Throws<ClientFailure>(() => ExternalBrowser.Open("file:///bin/sh"));
        }
    }
}
