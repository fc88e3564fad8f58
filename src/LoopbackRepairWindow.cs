/*
 * A dialog that runs LoopbackSelfCheck.Run once when it is first shown and again on each "重新检测"
 * click. It turns the outcome's "result" string into a headline, a color, advice and a detail
 * line. A checking flag and the disabled button keep two checks from running at once. Closing the
 * form cancels a pending check, whose cancellation is then swallowed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>
    /// The loopback repair tool: runs LoopbackSelfCheck when shown and on every "check again",
    /// and says what the result means and what to do about it. Opened from settings, or by the
    /// tray after a recovery failed (afterRecovery), which the introduction then explains.
    /// </summary>
    sealed class QuarirelLoopbackRepair : Form
    {
        /// <summary>
        /// Cancelled in FormClosed and disposed in Dispose. Its token is the only way a running
        /// check learns that the window has gone.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly Label result = new Label{AutoSize=true,Margin=new Padding(0,0,0,8),UseMnemonic=false};
        readonly Label advice = new Label{AutoSize=true,Margin=new Padding(0,0,0,10),UseMnemonic=false};
        /// <summary>
        /// Tag "muted" presumably asks Theme.Apply for secondary text styling, and
        /// UseMnemonic=false keeps any '&amp;' in an error name visible.
        /// </summary>
        readonly Label details = new Label{AutoSize=true,Tag="muted",Margin=Padding.Empty,UseMnemonic=false};
        readonly Button check = Ui.Button("重新检测",130);
        /// <summary>
        /// Only touched on the UI thread: the awaits inside Check resume there, so a plain bool is
        /// enough to block a second check started by Enter or a click.
        /// </summary>
        bool checking;

        internal QuarirelLoopbackRepair(bool afterRecovery)
        {
            Ui.Window(this);
            Text = L.T("修复工具");
            ClientSize = new Size(560, 360);
            MinimumSize = new Size(440, 320);
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            TableLayoutPanel layout = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(24,20,24,16)};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label heading = new Label{AutoSize=true,Text=L.T("本机回环连接检测"),Font=new Font(Font.FontFamily,13,FontStyle.Bold),Margin=new Padding(0,0,0,8)};
            // afterRecovery only changes this introduction; the check itself runs the same way.
            Label intro = new Label{AutoSize=true,Tag="muted",Margin=new Padding(0,0,0,14),Text=L.T(afterRecovery?"代理恢复后本机回环连接仍然异常，已暂停自动重试。":"检测本机 127.0.0.1 回环连接是否正常；代理核心只通过它与客户端通信。")};
            Panel card = new Panel{Dock=DockStyle.Fill,Tag="card",Padding=new Padding(16),Margin=Padding.Empty,AutoScroll=true};
            FlowLayoutPanel report = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,Location=new Point(16,16),Margin=Padding.Empty};
            result.Font = new Font(Font.FontFamily, 11, FontStyle.Bold);
            report.Controls.AddRange(new Control[]{result,advice,details});card.Controls.Add(report);
            FlowLayoutPanel actions = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Margin=new Padding(0,14,0,0)};
            Button close = Ui.Button("关闭",100);
            close.Click += delegate { Close(); };
            // Clicks that arrive while a check is still running return straight away inside Check.
            check.Click += async delegate { await Check(); };
            actions.Controls.Add(close);actions.Controls.Add(check);
            layout.Controls.Add(heading,0,0);layout.Controls.Add(intro,0,1);layout.Controls.Add(card,0,2);layout.Controls.Add(actions,0,3);Controls.Add(layout);
            // Wrapping labels follow the width; the card's labels also leave room for its scroll bar.
            layout.SizeChanged += delegate
            {
                // Math.Max(1, …) keeps the width positive while the layout is still tiny. A
                // MaximumSize height of 0 means no height limit, so AutoSize labels wrap at this
                // width. Example: a 560-wide layout minus 48 of padding gives 512; the card labels
                // then get 512 − 32 − the scroll bar width.
                var width = Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal);
                heading.MaximumSize = intro.MaximumSize = new Size(width, 0);
                result.MaximumSize = advice.MaximumSize = details.MaximumSize = new Size(Math.Max(1, width - card.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth), 0);
            };
            Theme.Apply(this);Theme.Primary(check);
            // Enter starts a new check and Esc closes the window.
            AcceptButton = check;CancelButton = close;
            // Shown fires only the first time the form is displayed, so this starts exactly one
            // automatic check.
            Shown += async delegate { await Check(); };
            FormClosed += delegate { lifetime.Cancel(); };
            Ui.CompleteWindow(this);
        }

        async System.Threading.Tasks.Task Check()
        {
            // A check that is already running wins, and the new request is dropped rather than
            // queued.
            if (checking) return;
            checking = true; check.Enabled = false;
            result.Text = L.T("正在检测…"); advice.Text = details.Text = "";
            try
            {
                JObject outcome = await LoopbackSelfCheck.Run(null, lifetime.Token);
                // The form can be closed and disposed while the check is still awaited, so no
                // label is touched after that.
                if (IsDisposed) return;
                var kind = (string)outcome["result"];
                // A missing or unrecognized result falls through to "检测未能完成", paired with the
                // generic advice below.
                result.Text = L.T(kind == "connected" ? "本机回环连接正常" : kind == "timeout" ? "本机回环连接超时" : kind == "socket-error" ? "本机回环连接出错" : "检测未能完成");
                result.ForeColor = kind == "connected" ? (Theme.Dark ? Color.FromArgb(101, 214, 169) : Color.SeaGreen) : (Theme.Dark ? Color.Salmon : Color.Firebrick);
                // A refused or failed socket points at a damaged network stack; a silent timeout
                // at something filtering the connection.
                advice.Text = L.T(kind == "connected" ? "如果代理仍无法使用，请在托盘菜单点击“重试连接”，仍失败时上传日志联系支持。"
                    : kind == "timeout" ? "安全软件、防火墙或网络过滤驱动可能拦截了 127.0.0.1 连接。请暂时关闭其网络防护或将本客户端加入信任列表，然后重新检测。"
                    : kind == "socket-error" ? "Windows 网络组件可能已损坏。请以管理员身份运行“netsh winsock reset”，重启电脑后重新检测。"
                    : "请重新检测；持续失败请上传日志联系支持。");
                // A missing test_port shows "—"; a missing phase or elapsed_ms adds nothing to the
                // text. The error part appears only when socket_error or error_type is present,
                // and socket_error is shown first when both are.
                details.Text = L.T("检测端口") + ": " + ((string)outcome["test_port"] ?? "—") + " · " + L.T("阶段") + ": " + outcome["phase"] + " · " + L.T("耗时") + ": " + outcome["elapsed_ms"] + " ms"
                    + (outcome["socket_error"] != null || outcome["error_type"] != null ? " · " + L.T("错误") + ": " + (outcome["socket_error"] ?? outcome["error_type"]) : "");
            }
            catch (OperationCanceledException) { }
            finally { checking = false; if (!IsDisposed) check.Enabled = true; }
        }

        protected override void Dispose(bool disposing)
        {
            // lifetime is disposed only on the managed path, which runs after FormClosed has
            // already cancelled it.
            if (disposing) lifetime.Dispose();
            base.Dispose(disposing);
        }
    }
}
