using System;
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
        static Control Find(Control root, Func<Control, bool> match)
        {
            if (match(root)) return root;
            return root.Controls.Cast<Control>().Select(child => Find(child, match)).FirstOrDefault(found => found != null);
        }

        [Fact]
        public void RenewalPageLoadsAndClearsTheStatus()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                server.BeginGetContext(result =>
                {
                    var context = server.EndGetContext(result);
                    var page = Encoding.UTF8.GetBytes("<title>续费</title><h1>套餐续费</h1><p>token=" + context.Request.QueryString["token"] + "</p>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }, null);
                string status = null, shown = null;
                var ui = new Thread(() =>
                {
                    var window = new BrowserWindow(root, ExternalBrowser.Renewal("http://127.0.0.1:" + port, "t1"), "http://127.0.0.1:" + port);
                    var timeout = new System.Windows.Forms.Timer { Interval = 20000 };
                    timeout.Tick += delegate { window.Close(); };
                    window.Shown += delegate
                    {
                        // The status label is the one in the button row; loading sets it, success clears it.
                        var label = (Label)Find(window, c => c is Label && c.Parent is FlowLayoutPanel);
                        label.TextChanged += delegate
                        {
                            status = label.Text;
                            if (status == L.T("正在加载…")) return;
                            shown = Find(window, c => c is TextBox && c.Parent is WebView2).Text;
                            window.Close();
                        };
                        timeout.Start();
                    };
                    Application.Run(window);
                    timeout.Dispose();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Assert.True(ui.Join(30000));
                Assert.Equal("", status);
                Assert.Contains("套餐续费", shown);
                Assert.Contains("token=t1", shown);
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void RenewalAndWebsiteAddressesAreCheckedAndEscaped()
        {
            Assert.Equal("https://shop.example/user/shop?token=a%2Bb%26c%3D", ExternalBrowser.Renewal("https://shop.example", "a+b&c="));
            Assert.Equal("http://site.example/", ExternalBrowser.Website("http://site.example"));
            Assert.Throws<FormatException>(() => ExternalBrowser.Renewal("https://shop.example/pay", "t"));
            Assert.Throws<FormatException>(() => ExternalBrowser.Website("ftp://site.example"));
            // Anything but http(s) never reaches the system's opener.
            Assert.Throws<ClientFailure>(() => ExternalBrowser.Open("file:///bin/sh"));
        }
    }
}
