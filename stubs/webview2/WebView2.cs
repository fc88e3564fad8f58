// Stands in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms) off Windows,
// where there is no WebView2 runtime: the page is shown as text in a read-only box, links in brackets.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>Null until EnsureCoreWebView2Async has run, as with the real control.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
            if (CoreWebView2 == null)
            {
                // Window colour, as read-only would grey it: it is the page's background.
                var page = new TextBox
                {
                    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
                    ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = SystemColors.Window
                };
                Controls.Add(page);
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment(null, null), page);
            }
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            // A navigation still in flight must not write to the disposed box.
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
