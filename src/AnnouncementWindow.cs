using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>
    /// Shows an announcement's HTML as native text: headings, paragraphs, list items and line
    /// breaks become labels, and links inside them open in the default browser. Nothing is
    /// fetched, so the text is there as soon as the window opens.
    /// </summary>
    public sealed class AnnouncementWindow : Form
    {
        /// <summary>The text the user sees, one block a line.</summary>
        public string VisibleContent { get; private set; }
        /// <summary>Raised once the window is shown with some text in it.</summary>
        public event Action ContentReady;
        /// <summary>Raised only by the acknowledge button, not by closing the window otherwise.</summary>
        public event Action Acknowledged;

        sealed class Block { public bool Heading; public string Text; public List<(int Start, int Length, string Url)> Links; }

        public AnnouncementWindow(JObject announcement)
        {
            Ui.Window(this);
            Text = L.T("网站公告") + " · " + (string)announcement["date"];
            ClientSize = new Size(560, 420);
            MinimumSize = new Size(420, 300);
            TableLayoutPanel layout = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(20,18,20,12)};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Panel viewport = new Panel{Dock=DockStyle.Fill,AutoScroll=true,Tag="card",Padding=new Padding(18,14,18,14),Margin=Padding.Empty};
            FlowLayoutPanel content = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,Location=new Point(18,14),Margin=Padding.Empty};
            // Without content the markdown source is shown as preformatted text, as the browser
            // version of this window did.
            string html = (string)announcement["content"];
            if (string.IsNullOrWhiteSpace(html)) html = "<pre>" + WebUtility.HtmlEncode((string)announcement["markdown"] ?? "") + "</pre>";
            List<Block> blocks = Parse(html, (string)announcement["origin"]);
            if (blocks.Count == 0) blocks.Add(new Block { Text = L.T("公告内容为空"), Links = new List<(int, int, string)>() });
            VisibleContent = string.Join(Environment.NewLine, blocks.Select(block => block.Text));
            foreach (Block block in blocks)
            {
                LinkLabel label = new LinkLabel{Text=block.Text,AutoSize=true,UseMnemonic=false,LinkBehavior=LinkBehavior.HoverUnderline,Margin=new Padding(0,block.Heading?4:0,0,block.Heading?10:block.Text.StartsWith("• ")?4:12)};
                if (block.Heading) label.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
                label.Links.Clear();
                foreach (var link in block.Links) label.Links.Add(link.Start, link.Length, link.Url);
                label.LinkClicked += (s, e) => { try { ExternalBrowser.Open((string)e.Link.LinkData); } catch (ClientFailure failure) { MessageBox.Show(this, L.Error(failure.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); } };
                content.Controls.Add(label);
            }
            viewport.Controls.Add(content);
            // Labels wrap at the viewport's width less its padding and the scroll bar, which is
            // always reserved so the text does not reflow when it appears.
            viewport.SizeChanged += delegate { var width = Math.Max(1, viewport.ClientSize.Width - viewport.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth); foreach (Control label in content.Controls) label.MaximumSize = new Size(width, 0); };
            FlowLayoutPanel actions = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Margin=new Padding(0,12,0,0)};
            Button acknowledge = Ui.Button("我知道了", L.Chinese ? 110 : 120);
            acknowledge.Click += delegate { Acknowledged?.Invoke(); Close(); };
            actions.Controls.Add(acknowledge);
            layout.Controls.Add(viewport,0,0);layout.Controls.Add(actions,0,1);Controls.Add(layout);
            Theme.Apply(this);Theme.Primary(acknowledge);
            AcceptButton = acknowledge;
            Shown += delegate { viewport.AutoScrollPosition = Point.Empty; ActiveControl = acknowledge; ContentReady?.Invoke(); };
            Ui.CompleteWindow(this);
        }

        /// <summary>
        /// A small HTML-to-text pass: block tags start a new block, &lt;br&gt; breaks the line,
        /// &lt;a href&gt; becomes a link resolved against origin (only http and https are kept),
        /// whitespace collapses outside &lt;pre&gt;, and script, style, iframe and form elements are
        /// dropped with their content.
        /// </summary>
        static List<Block> Parse(string html, string origin)
        {
            var blocks = new List<Block>();
            Uri.TryCreate((origin ?? "").TrimEnd('/') + "/", UriKind.Absolute, out var baseUri);
            html = Regex.Replace(html, @"<(script|style|iframe|form)\b[^>]*>[\s\S]*?</\1\s*>|<!--[\s\S]*?-->", "", RegexOptions.IgnoreCase);
            var text = new StringBuilder(); var links = new List<(int, int, string)>(); var heading = false; var pre = 0; string href = null; var linkStart = 0;
            Action flush = () =>
            {
                var value = text.ToString().TrimEnd();
                if (value.Trim().Length > 0) blocks.Add(new Block { Heading = heading, Text = value, Links = links.Where(link => link.Item1 < value.Length).Select(link => (link.Item1, Math.Min(link.Item2, value.Length - link.Item1), link.Item3)).ToList() });
                text.Clear(); links = new List<(int, int, string)>(); heading = false;
            };
            foreach (Match token in Regex.Matches(html, @"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|([^<]+|<)"))
            {
                if (token.Groups[4].Success)
                {
                    var value = WebUtility.HtmlDecode(token.Groups[4].Value).Replace("\r", "");
                    // Outside pre, runs of whitespace become one space and none starts a line.
                    if (pre == 0) { value = Regex.Replace(value, @"\s+", " "); if (text.Length == 0 || text[text.Length - 1] == '\n' || text[text.Length - 1] == ' ') value = value.TrimStart(); }
                    text.Append(value);
                    continue;
                }
                var closing = token.Groups[1].Value == "/"; var tag = token.Groups[2].Value.ToLowerInvariant();
                if (tag == "br") text.Append('\n');
                else if (tag == "a" && !closing)
                {
                    var target = Regex.Match(token.Groups[3].Value, @"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
                    var raw = target.Success ? WebUtility.HtmlDecode(target.Groups[1].Value + target.Groups[2].Value + target.Groups[3].Value).Trim() : null;
                    Uri resolved = null;
                    href = raw != null && (baseUri != null ? Uri.TryCreate(baseUri, raw, out resolved) : Uri.TryCreate(raw, UriKind.Absolute, out resolved))
                        && (resolved.Scheme == "https" || resolved.Scheme == "http") ? resolved.AbsoluteUri : null;
                    linkStart = text.Length;
                }
                else if (tag == "a") { if (href != null && text.Length > linkStart) links.Add((linkStart, text.Length - linkStart, href)); href = null; }
                else if (Regex.IsMatch(tag, @"\A(h[1-6]|p|div|li|ul|ol|pre|blockquote|section|article|table|tr|hr)\z"))
                {
                    flush();
                    if (tag == "pre") pre = Math.Max(0, pre + (closing ? -1 : 1));
                    if (!closing && tag[0] == 'h' && tag != "hr") heading = true;
                    if (!closing && tag == "li") text.Append("• ");
                }
            }
            flush();
            return blocks;
        }
    }
}
