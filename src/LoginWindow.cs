/*
 * Builds three WinForms windows: a sign-in form, a modal dialog for changing the configuration
 * source, and a borderless notification card. The sign-in form collects email and password and
 * passes them to the shared Controller. It reacts to the controller's LoginCommitted and Notice
 * events, and closes itself once a login is committed. A toolbar button opens SourceWindow, which
 * awaits Catalog.ChangeSource and will not close while that call is pending unless it has
 * succeeded. ToastWindow is sized, shaped and placed on each Notify call and hides itself after
 * five seconds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Quarirel
{
    /// <summary>
    /// Sign-in form driven by a shared Controller; it subscribes to controller events in the
    /// constructor and unsubscribes in FormClosed.
    /// </summary>
    public sealed class LoginWindow : Form
    {
        /// <summary>
        /// Raised instead of closing when the user closes the window and a handler is attached; the
        /// handler then decides what happens.
        /// </summary>
        internal event Action ExitRequested;
        /// <summary>
        /// Set by CloseFromClient so that FormClosing lets a programmatic close through instead of
        /// turning it into ExitRequested.
        /// </summary>
        private bool closingFromClient;
        private const int WmNcLeftButtonDoubleClick = 0x00A3;
        private const int HtCaption = 2;
        /// <summary>
        /// Token source for the log upload dialog; Dispose cancels it, disposes it and sets it to
        /// null, and WndProc treats null as no longer starting uploads.
        /// </summary>
        private CancellationTokenSource uploadLifetime = new CancellationTokenSource();
        /// <summary>
        /// Stops a second upload dialog from opening while one is still being awaited.
        /// </summary>
        private bool uploadingLogs;
        private readonly Controller controller;
        private readonly TextBox email;
        private readonly TextBox password;
        private readonly Button login;
        private readonly Button register;
        private readonly Button source;
        private readonly Label status;
        private readonly ProgressBar progress;
        /// <summary>
        /// True only while a login attempt awaits Controller.Update; Notice ignores messages
        /// outside that window.
        /// </summary>
        private bool submitting;
        private readonly LinkLabel devices;

        public LoginWindow(Controller controller)
        {
            this.controller = controller;
            Ui.Window(this);
            Text = L.Title;
            ClientSize = new Size(560, 490);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(16, 14, 16, 0), Margin = Padding.Empty };
            // Opens the configuration source dialog; it is kept out of the tab order so Tab starts
            // at the email box.
            source = Ui.Button("H", 36);
            source.MinimumSize = new Size(36, 30);
            source.TabStop = false;
            toolbar.Controls.Add(source);
            var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new Padding(44, 18, 44, 24), Margin = Padding.Empty };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var heading = new Label { Text = L.T("登录河对岸云服务"), AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(0, 0, 0, 4), Font = new Font(Font.FontFamily, L.Chinese ? 18 : 16, FontStyle.Bold) };
            var description = new Label { Text = L.T("使用邮箱登录，自动获取可用线路。"), AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 22), Tag = "muted" };
            var emailLabel = new Label { Text = L.T("邮箱"), AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 8) };
            var passwordLabel = new Label { Text = L.T("密码"), AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 18, 0, 8) };
            // Prefilled with the email of an existing session, or empty when there is none.
            email = new TextBox { Dock = DockStyle.Top, MinimumSize = new Size(0, 40), Font = new Font(Font.FontFamily, 11.5f), TabIndex = 0, Text = controller.Session?.Email ?? "", Margin = Padding.Empty };
            password = new TextBox { Dock = DockStyle.Top, MinimumSize = new Size(0, 40), Font = email.Font, UseSystemPasswordChar = true, TabIndex = 1, Margin = Padding.Empty };
            Ui.Placeholder(email, "邮箱");
            Ui.Placeholder(password, "密码");
            var forgot = new LinkLabel
            {
                Text = L.T("忘记密码"), AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline,
                TabIndex = 3, LinkColor = Theme.Accent, ActiveLinkColor = Theme.Accent,
                Margin = new Padding(24, 4, 0, 4)
            };
            forgot.LinkClicked += (s, e) => OpenWebsite();

            // Startup setting errors are reported through the same status label as login errors.
            var startup = new StartupCheckBox(controller.Startup, message => Feedback(message, true)) { TabIndex = 2, Margin = new Padding(0, 4, 0, 4) };
            var options = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 12, 0, 12) };
            options.Controls.AddRange(new Control[] { startup, forgot });
            // Pushes the forgot-password link to the right edge by giving it a left margin equal
            // to the leftover row width, never less than 24 scaled by Ui.Dpi / 96. When Ui.Dpi is
            // 96 and the row has 472 pixels, a 200-pixel checkbox and a 60-pixel link, the margin
            // becomes 212; on a narrow row it stays at 24 and the link may wrap.
            options.Layout += (s, e) =>
            {
                var width = Math.Max((int)(24 * Ui.Dpi / 96f), options.ClientSize.Width - startup.Width - startup.Margin.Horizontal - forgot.Width);
                // Writing the margin only when it changes avoids requesting another layout pass
                // with an identical value.
                if (forgot.Margin.Left != width) forgot.Margin = new Padding(width, forgot.Margin.Top, 0, forgot.Margin.Bottom);
            };
            login = Ui.Button("登录", 220);
            login.MinimumSize = new Size(220, 44);
            login.TabIndex = 4;
            login.Margin = new Padding(0, 0, 12, 8);
            register = Ui.Button("注册", 220);
            register.MinimumSize = new Size(220, 44);
            register.TabIndex = 5;
            register.Margin = new Padding(0, 0, 0, 8);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
            actions.Controls.AddRange(new Control[] { login, register });
            progress = new ProgressBar { Dock = DockStyle.Top, Height = 8, Style = ProgressBarStyle.Marquee,
                Visible = false, Margin = new Padding(0, 4, 0, 4) };
            status = new Label { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 0), Font = new Font(Font.FontFamily, 9.5f), UseMnemonic = false };
            devices = new LinkLabel { Text = L.T("前往官网管理设备"), AutoSize = true, Visible = false,
                LinkColor = Theme.Accent, Margin = new Padding(0, 8, 0, 0) };
            devices.LinkClicked += (s, e) =>
            {
                // A failure to start the browser is shown in the status line and is not
                // propagated.
                try { ExternalBrowser.Open(controller.DeviceManagementUrl); }
                catch { Feedback(L.T("无法打开默认浏览器"), true); }
            };

            fields.Controls.AddRange(new Control[] { heading, description, emailLabel, email, passwordLabel, password, options, actions, progress, status, devices });
            // One auto-sized row per control, so each row follows its content height.
            foreach (Control field in fields.Controls) fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            viewport.Controls.Add(fields);
            layout.Controls.Add(toolbar, 0, 0);
            layout.Controls.Add(viewport, 0, 1);
            Controls.Add(layout);
            // Caps the wrapping labels at the viewport width minus the side padding and a scroll
            // bar's width. Long text then wraps instead of widening the panel, and still fits when
            // the vertical scroll bar appears; a height of 0 leaves height unlimited.
            Action fitText = () =>
            {
                var width = Math.Max(1, viewport.ClientSize.Width - fields.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                heading.MaximumSize = description.MaximumSize = status.MaximumSize = new Size(width, 0);
            };
            viewport.SizeChanged += (s, e) => fitText();
            Shown += (s, e) => fitText();
            // Reads the device suffix after the window is shown and puts it in the title. A null
            // suffix falls back to a fixed text; a failed read tries controller.DeviceSuffix
            // first, then another fixed text.
            Shown += async (s, e) =>
            {
                try { var suffix = await controller.ReadDeviceSuffixAsync(); ShowDeviceCode(suffix ?? L.T("尚未生成")); }
                catch { ShowDeviceCode(controller.DeviceSuffix ?? L.T("无法读取")); }
            };
            // Return moves focus from email to password and, in the password box, clicks login;
            // the key press is suppressed so the text box does not also handle it.
            email.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; password.Focus(); } };
            password.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; login.PerformClick(); } };
            login.Click += async (s, e) =>
            {
                // Ignores repeat clicks during its own attempt and while the controller is busy
                // elsewhere. The email must contain a non-whitespace character, and the password
                // must be non-empty.
                if (submitting || controller.Busy) return;
                if (string.IsNullOrWhiteSpace(email.Text) || password.Text.Length == 0)
                {
                    Feedback(L.T("请输入邮箱和密码"), true);
                    return;
                }
                submitting = true;
                Loading(true);
                Feedback("");
                try
                {
                    // Errors from the attempt reach the user through the Notice event, which acts
                    // only while submitting is still true.
                    await controller.Update(email.Text, password.Text);
                    // The form may have been closed during the await. A completed update whose
                    // account was not saved still gets an error-colored note.
                    if (!IsDisposed && !controller.LastAccountSaved) Feedback(L.T("已登录，但账户未能保存"), true);
                }
                finally
                {
                    submitting = false;
                    // The finally also runs when Update throws, so the form is always unlocked;
                    // the title shows the suffix the controller holds after the attempt, when
                    // there is one.
                    if (!IsDisposed) { Loading(false); if (controller.DeviceSuffix != null) ShowDeviceCode(controller.DeviceSuffix); }
                }
            };
            register.Click += (s, e) => OpenWebsite();
            // Blocked while the controller is busy. The dialog is disposed when it closes, and
            // only an OK result, which is set after a successful source change, reports success.
            source.Click += (s, e) =>
            {
                if (controller.Busy) return;
                using (var dialog = new SourceWindow(controller.Catalog))
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        Feedback(L.T("更新河对岸配置文件成功"));
            };
            controller.LoginCommitted += Committed;
            controller.Notice += Notice;
            // A user close is cancelled and turned into ExitRequested only when no programmatic
            // close is underway and a handler exists; otherwise the form closes normally.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing && !closingFromClient && ExitRequested != null)
                {
                    e.Cancel = true;
                    ExitRequested();
                }
            };
            // Detaches from the controller so its events no longer reach this closed form, and
            // clears the typed password.
            FormClosed += (s, e) =>
            {
                controller.LoginCommitted -= Committed;
                controller.Notice -= Notice;
                password.Clear();
            };
            Theme.Apply(this);
            Theme.Primary(login);
            Ui.CompleteWindow(this);
        }

        private void ShowDeviceCode(string value)
        {
            if (!IsDisposed) Text = L.Title + " · " + L.T("设备码：") + " " + value;
        }

        /// <summary>
        /// A double-click on the title bar starts the log upload dialog and is swallowed, so the
        /// base handling for that message does not run; once Dispose has cleared the token source,
        /// this is turned off.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmNcLeftButtonDoubleClick && message.WParam.ToInt32() == HtCaption && uploadLifetime != null)
            {
                // Not awaited; UploadLogs resets its own flag when the dialog finishes.
                _ = UploadLogs();
                return;
            }
            base.WndProc(ref message);
        }

        private async System.Threading.Tasks.Task UploadLogs()
        {
            // A second double-click while the dialog is open does nothing.
            if (uploadingLogs) return;
            uploadingLogs = true;
            try { await LogUploadDialog.Show(this, null, controller, uploadLifetime.Token); }
            finally { uploadingLogs = false; }
        }

        protected override void Dispose(bool disposing)
        {
            // The field is cleared before cancelling so WndProc stops starting uploads; then the
            // pending dialog's token is cancelled and the source disposed, once.
            if (disposing && uploadLifetime != null)
            {
                var cancellation = uploadLifetime;
                uploadLifetime = null;
                cancellation.Cancel();
                cancellation.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OpenWebsite()
        {
            // Registration and password recovery both open the website address built from the
            // catalog's domains.
            try { ExternalBrowser.Open(ExternalBrowser.Website(controller.Catalog.Domains.Website)); }
            catch { Feedback(L.T("无法打开默认浏览器"), true); }
        }

        private void Feedback(string message, bool error = false)
        {
            status.Text = message;
            // Error text uses a lighter red on dark themes and a deeper red on light ones; other
            // text uses the theme text color.
            status.ForeColor = error ? (Theme.Dark ? Color.Salmon : Color.Firebrick) : Theme.Text;
        }

        private void Notice(string message)
        {
            // Controller notices are shown only during a login attempt made from this form.
            if (!IsDisposed && submitting)
            {
                // The device management link appears only for these two error codes and is hidden
                // again by any other notice during an attempt.
                devices.Visible = controller.DeviceErrorCode == "device_limit_exceeded"
                    || controller.DeviceErrorCode == "device_not_allowed";
                Feedback(L.Error(message), true);
            }
        }

        private void Loading(bool value)
        {
            // Locks every input and the toolbar during an attempt, so the credentials and the
            // source cannot change mid-login.
            source.Enabled = register.Enabled = !value;
            login.Enabled = password.Enabled = email.Enabled = !value;
            login.Text = L.T(value ? "登录中…" : "登录");
            // The marquee bar only signals activity; it carries no progress value.
            progress.Visible = value;
        }

        internal void CloseFromClient()
        {
            // Set before Close so the FormClosing handler sees it.
            closingFromClient = true;
            if (!IsDisposed) Close();
        }

        /// <summary>
        /// LoginCommitted handler: a committed login closes the form without raising ExitRequested.
        /// </summary>
        private void Committed()
        {
            CloseFromClient();
        }
    }

    /// <summary>
    /// Label that discards window message 0x0203 before base handling; every other message passes
    /// through.
    /// </summary>
    internal sealed class ConfigurationLabel : Label
    {
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0203) return;
            base.WndProc(ref message);
        }
    }

    /// <summary>
    /// Modal dialog that changes the catalog's configuration source; it returns DialogResult.OK
    /// only after Catalog.ChangeSource completes.
    /// </summary>
    public sealed class SourceWindow : Form
    {
        public SourceWindow(Catalog catalog)
        {
            Ui.Window(this);
            Text = L.T("配置来源");
            ClientSize = new Size(560, 285);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScroll = true;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                Padding = new Padding(24, 15, 24, 12), ColumnCount = 1, RowCount = 5
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var index = 0; index < 5; index++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var description = new ConfigurationLabel
            {
                Text = L.T("输入配置来源的 HTTPS 网址；留空使用默认地址。当前配置域名："),
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                Dock = DockStyle.Fill
            };
            // Shows at most the first 16 characters of the current source; a 30-character source
            // shows its first 16 characters followed by "…".
            var current = new ConfigurationLabel
            {
                Text = catalog.Source.Length > 16 ? catalog.Source.Substring(0, 16) + "…" : catalog.Source,
                AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(3, 8, 3, 8)
            };
            var input = new TextBox { Dock = DockStyle.Top, MinimumSize = new Size(0, 36) };
            Ui.Placeholder(input, "https://example.com/");
            var feedback = new ConfigurationLabel
            {
                AutoSize = true, Dock = DockStyle.Top,
                MinimumSize = new Size(0, 22), Margin = new Padding(3, 8, 3, 6)
            };
            // Flows right to left, so confirm, added first, sits at the right with cancel to its
            // left.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            var cancel = Ui.Button("取消", 90);
            var confirm = Ui.Button("确定", 90);
            actions.Controls.Add(confirm);
            actions.Controls.Add(cancel);
            // Shared by the confirm and FormClosing handlers; true while ChangeSource is awaited.
            var busy = false;
            // Token passed to ChangeSource and cancelled when the dialog has closed.
            var cancellation = new CancellationTokenSource();
            confirm.Click += async (s, e) =>
            {
                if (busy) return;
                busy = true;
                input.Enabled = cancel.Enabled = confirm.Enabled = false;
                feedback.ForeColor = Theme.Text;
                feedback.Text = L.T("正在更新配置…");
                try
                {
                    // The input text is passed as typed, blank included; checking it is left to
                    // ChangeSource.
                    await catalog.ChangeSource(input.Text, cancellation.Token);
                    // DialogResult is set before Close so that FormClosing lets the close through
                    // while busy is still true; the finally block runs afterwards.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception exception)
                {
                    // Messages from FormatException and ClientFailure are passed through L.Error;
                    // any other exception gets one fixed message instead.
                    feedback.ForeColor = Theme.Dark ? Color.Salmon : Color.Firebrick;
                    feedback.Text = L.T("更新河对岸配置文件失败") + ": " +
                        ((exception is FormatException || exception is ClientFailure)
                            ? L.Error(exception.Message)
                            : L.T("网络或缓存写入失败"));
                }
                finally
                {
                    busy = false;
                    // Re-enables the inputs so the user can retry after a failure.
                    if (!IsDisposed)
                        input.Enabled = cancel.Enabled = confirm.Enabled = true;
                }
            };
            // Esc also reaches this through CancelButton, so it is subject to the busy check in
            // FormClosing.
            cancel.Click += (s, e) => Close();
            FormClosing += (s, e) =>
            {
                // Esc/system close cannot cancel an in-flight source operation. Only a
                // successful transaction may close the dialog and reveal committed state.
                if (busy && DialogResult != DialogResult.OK)
                    e.Cancel = true;
            };
            FormClosed += (s, e) => cancellation.Cancel();
            layout.Controls.Add(description);
            layout.Controls.Add(current);
            layout.Controls.Add(input);
            layout.Controls.Add(feedback);
            layout.Controls.Add(actions);
            Controls.Add(layout);
            // Keeps the three labels wrapping within the layout width, minus its padding and the
            // feedback margin.
            layout.SizeChanged += (s, e) =>
            {
                var width = Math.Max(1,
                    layout.ClientSize.Width - layout.Padding.Horizontal
                    - feedback.Margin.Horizontal);
                description.MaximumSize = current.MaximumSize = feedback.MaximumSize =
                    new Size(width, 0);
            };
            // Enter activates confirm and Esc activates cancel.
            AcceptButton = confirm;
            CancelButton = cancel;
            Theme.Apply(this);
            Ui.CompleteWindow(this);
        }
    }

    /// <summary>
    /// Borderless, always-on-top card shown at the bottom right of the working area of the screen
    /// under the cursor; it hides after five seconds or when the close button is clicked.
    /// </summary>
    internal sealed class ToastWindow : Form
    {
        private readonly Label title;
        private readonly Label body;
        private readonly Button close;
        /// <summary>
        /// Shown without taking focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            // Adds two extended window styles to the base parameters.
            get { var parameters = base.CreateParams; parameters.ExStyle |= 0x08000000 | 0x00000080; return parameters; }
        }
        /// <summary>
        /// Selects the green check or the accent-colored alert icon in OnPaint.
        /// </summary>
        private bool success;
        /// <summary>
        /// Hide timer; each Notify restarts its 5000 ms countdown.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 5000 };
        internal ToastWindow()
        {
            Ui.Window(this);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            DoubleBuffered = true;
            // Starting size only; Notify resizes and repositions the children using Ui.Dpi on each
            // call.
            ClientSize = new Size(400, 108);
            Padding = new Padding(1);
            title = new Label
            {
                Text = L.T("河对岸云服务"), Location = new Point(76, 20), Size = new Size(276, 20),
                Font = new Font(Font.FontFamily, 9), BackColor = Color.Transparent
            };
            body = new Label
            {
                Location = new Point(76, 47), Size = new Size(276, 40),
                Font = new Font(Font.FontFamily, 10, FontStyle.Bold), BackColor = Color.Transparent,
                AutoEllipsis = true, UseMnemonic = false
            };
            close = new Button
            {
                Text = "×", FlatStyle = FlatStyle.Flat, Location = new Point(360, 12), Size = new Size(28, 28),
                TabStop = false, AccessibleName = L.T("关闭"), Cursor = Cursors.Hand
            };
            close.FlatAppearance.BorderSize = 0;
            // Closing only hides the window, so the same instance serves the next Notify.
            close.Click += (s, e) => Hide();
            Controls.AddRange(new Control[] { title, body, close });
            timer.Tick += (s, e) => Hide();
            // Stops the countdown whenever the card is hidden, whether by the timer, the close
            // button or anything else.
            VisibleChanged += (s, e) => { if (!Visible) timer.Stop(); };
            Ui.CompleteWindow(this);
        }

        /// <summary>
        /// Colors are read from Theme on every call. The card is then shown, sized by Ui.Dpi and
        /// the message length, clipped to a rounded shape, placed, and its countdown restarted.
        /// </summary>
        internal void Notify(string message, bool success = false)
        {
            this.success = success;
            body.Text = L.Error(message);
            BackColor = Theme.Card;
            title.ForeColor = Theme.Muted;
            body.ForeColor = Theme.Text;
            close.BackColor = Theme.Card;
            close.ForeColor = Theme.Muted;
            close.FlatAppearance.MouseOverBackColor = Theme.Background;
            close.FlatAppearance.MouseDownBackColor = Theme.Background;
            // Stopping before the later Start gives a new message the full five seconds, even if a
            // previous one is still showing.
            timer.Stop();
            Show();
            var scale = Ui.Dpi / 96f;
            var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            // When Ui.Dpi is 144 the scale is 1.5, so the width is 600 unless the working area is
            // narrower than 636 pixels.
            Width = Math.Min((int)(400 * scale), screen.Width - 36);
            title.SetBounds((int)(76 * scale), (int)(20 * scale), Width - (int)(124 * scale), (int)(22 * scale));
            body.SetBounds((int)(76 * scale), (int)(47 * scale), Width - (int)(110 * scale), body.Height);
            close.SetBounds(Width - (int)(40 * scale), (int)(12 * scale), (int)(28 * scale), (int)(28 * scale));
            var margin = Math.Max(12, (int)(16 * Ui.Dpi / 96.0));
            var measured = TextRenderer.MeasureText(body.Text, body.Font,
                new Size(body.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            // The measured wrapped height is clamped between one and five font heights; longer
            // text is cut with an ellipsis by AutoEllipsis.
            body.Height = Math.Min(Math.Max(measured, body.Font.Height), body.Font.Height * 5);
            // The card is at least 108 tall scaled by Ui.Dpi / 96, or tall enough to hold the body
            // plus a bottom margin of at least 12 pixels.
            Height = Math.Max((int)(108 * Ui.Dpi / 96.0), body.Bottom + margin);
            using (var path = RoundCard(new Rectangle(0, 0, Width, Height), 14 * Ui.Dpi / 96f))
            {
                // The previous region is disposed only after the new one has replaced it.
                var old = Region;
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
            Invalidate();
            // Placed 18 pixels in from the right and bottom edges of the working area.
            Location = new Point(screen.Right - Width - 18, screen.Bottom - Height - 18);
            timer.Start();
        }

        /// <summary>
        /// Rounded rectangle built from four quarter arcs, clockwise from the top left. The right
        /// and bottom arcs are shifted in by one pixel so they stay inside the bounds. A radius of
        /// 14 gives a diameter of 28, so the top-right arc starts at Right - 29.
        /// </summary>
        private static GraphicsPath RoundCard(Rectangle bounds, float radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Bottom - diameter - 1, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter - 1, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var scale = Ui.Dpi / 96f;
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The success green is chosen per theme.
            var green = Color.FromArgb(Theme.Dark ? 101 : 22, Theme.Dark ? 214 : 143, Theme.Dark ? 169 : 101);
            // The border follows the same rounded path as the window region, with a pen width of
            // the scale factor.
            using (var path = RoundCard(new Rectangle(0, 0, Width, Height), 14 * scale))
            using (var border = new Pen(Theme.Dark ? Color.FromArgb(66, 75, 92) : Color.FromArgb(218, 227, 239), scale))
                graphics.DrawPath(border, path);
            var icon = new RectangleF(20 * scale, 30 * scale, 40 * scale, 40 * scale);
            // Faint disc behind the icon, with alpha 36 on dark themes and 20 on light ones.
            using (var brush = new SolidBrush(Color.FromArgb(Theme.Dark ? 36 : 20, success ? green : Theme.Accent)))
                graphics.FillEllipse(brush, icon);
            // Center of the 40-unit icon square: 20 + 40 / 2 = 40 and 30 + 40 / 2 = 50, before
            // scaling.
            var cx = 40 * scale;
            var cy = 50 * scale;
            using (var pen = new Pen(success ? green : Theme.Accent, 2.2f * scale))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                if (success)
                {
                    graphics.DrawLines(pen, new[] {
                        new PointF(cx - 7 * scale, cy + 0 * scale),
                        new PointF(cx - 2 * scale, cy + 5 * scale),
                        new PointF(cx + 8 * scale, cy - 5 * scale)
                    });
                }
                else
                {
                    // Otherwise draws a circle with a short vertical stroke; the stroke below it
                    // is nearly zero length, so the round caps draw it as a dot.
                    graphics.DrawEllipse(pen, cx - 8 * scale, cy - 8 * scale, 16 * scale, 16 * scale);
                    graphics.DrawLine(pen, cx, cy - 3 * scale, cx, cy + 2 * scale);
                    graphics.DrawLine(pen, cx, cy + 5 * scale, cx, cy + 5.2f * scale);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The owned timer is disposed together with the form.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
