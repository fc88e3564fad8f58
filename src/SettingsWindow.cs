/*
 * Builds a scrollable preferences form of four titled cards (connection status, diagnostics and
 * announcements, automatic routing rules, and a whitelist editor) stacked top-down inside an
 * auto-scrolling viewport. The constructor wires each button to the shared Controller: log upload,
 * device management, a repair dialog, forced rule refresh, and saving local rules, which validates
 * every line before persisting and reconnects when already connected. RefreshState rebuilds all
 * status text from controller state and runs at construction, after the device code is read, after
 * a rule refresh, and on the controller's and catalog's change events. Those subscriptions and the
 * lifetime token are released on FormClosed. FitWidth pins each card and its children to the
 * viewport width so text wraps instead of widening the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
namespace Quarirel;

/// <summary>Small native preferences with sections and conventional aligned labels.</summary>
public sealed class SettingsWindow : Form {
    private readonly Controller controller;
    private readonly Panel viewport;
    private readonly FlowLayoutPanel content;
    private readonly TableLayoutPanel reportRow;
    private readonly TextBox domains;
    private readonly Button announcement;
    /// <summary>
    /// Cards in creation order; FitWidth walks this list and casts each card's first control to the
    /// FlowLayoutPanel that AddCard put there.
    /// </summary>
    private readonly List<Panel> cards = [];
    private readonly Label details = new();
    private readonly Label deviceSuffix = new() { Name = "deviceUuidSuffix" };
    /// <summary>
    /// Fallback for the device line when controller.DeviceSuffix is null; it starts as loading text
    /// and is replaced after the Shown handler's asynchronous read succeeds or fails.
    /// </summary>
    private string? deviceCode = L.T("读取中…");
    private readonly Label ruleMeta = new();
    private readonly Label rulesUpdated = new();
    private readonly Label rulesFeedback = new();
    /// <summary>
    /// Cancelled and disposed on FormClosed so log uploads and rule refreshes started here are
    /// cancelled with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label feedback = new();
    /// <summary>
    /// Hidden until RefreshState sees an owner session.
    /// </summary>
    private readonly Button manageDevices = Ui.Button("管理设备", 130);
    private readonly Label proxyCount = new(), directCount = new(), cidrCount = new();

    public SettingsWindow(Controller controller, Action showAnnouncement) {
        this.controller = controller;
        Ui.Window(this);
        Text = L.T("河对岸云服务设置") + " · " + Product.Version;
        ClientSize = new Size(760, 1060);
        MinimumSize = new Size(660, 580);

        // The content panel is placed at (28, 24) to match this padding, because it is positioned
        // absolutely rather than docked.
        viewport = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 24, 28, 20) };
        content = new() {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty,
            Location = new(28, 24)
        };
        viewport.Controls.Add(content);
        Controls.Add(viewport);
        content.Controls.Add(new Label {
            Text = L.T("连接与分流设置"), AutoSize = true, Font = new(Font.FontFamily, 20, FontStyle.Bold),
            Margin = new(4, 0, 4, 22)
        });

        // Cards appear in the order AddCard is called.
        AddCard("连接状态", out var connectionFlow);
        Configure(details);
        connectionFlow.Controls.Add(details);
        Configure(deviceSuffix);
        // Placeholder text until the first RefreshState call replaces it.
        deviceSuffix.Text = L.T("设备码：") + " " + L.T("读取中…");
        connectionFlow.Controls.Add(deviceSuffix);
        var modeNote = TextLabel(L.T("自动模式仅代理匹配域名，其余直连；全局模式代理系统代理流量。"), true);
        connectionFlow.Controls.Add(modeNote);
        connectionFlow.Controls.Add(TextLabel(L.T(Product.SupportsTun
            ? "开启 TUN 时请求管理员授权，停止后结束辅助进程，无需安装服务。"
            : "Win7 支持自动 / 全局模式，不开放 TUN。"), true));
        // Startup-setting messages are reported through the feedback label in the diagnostics
        // card.
        connectionFlow.Controls.Add(new StartupCheckBox(controller.Startup, message => {
            feedback.Text = message;
            feedback.Visible = true;
        }) { Margin = new(4, 10, 4, 8) });

        AddCard("诊断与公告", out var diagnosticsFlow);
        var actions = new FlowLayoutPanel {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty
        };
        var logs = Ui.Button("上传日志", L.Chinese ? 155 : 185);
        announcement = Ui.Button("查看最新公告", L.Chinese ? 155 : 205);
        logs.Name = "uploadLogs";
        // Hidden until a log upload reports a number; the second column is percent-sized so the
        // read-only box takes the remaining width, and FitWidth pins this row's width
        // specifically.
        reportRow = new TableLayoutPanel {
            Name = "logReportRow", ColumnCount = 2, RowCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new(0, 5, 0, 4), Visible = false
        };
        reportRow.ColumnStyles.Add(new(SizeType.AutoSize));
        reportRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        var reportLabel = Ui.Label("报告编号");
        reportLabel.Anchor = AnchorStyles.Left;
        var reportNumber = new TextBox {
            ReadOnly = true, Dock = DockStyle.Fill, AccessibleName = reportLabel.Text,
            Margin = new(4, 7, 4, 4)
        };
        reportRow.Controls.Add(reportLabel, 0, 0);
        reportRow.Controls.Add(reportNumber, 1, 0);
        // The callback fills the read-only box, clears the selection with Select(0, 0) so the
        // number is not highlighted, and reveals the row.
        logs.Click += async (_, _) => await LogUploadDialog.Show(this, logs, controller, lifetime.Token, report => {
            reportNumber.Text = report;
            reportNumber.Select(0, 0);
            reportRow.Visible = true;
        });
        manageDevices.Visible = false;
        manageDevices.Click += (_, _) => {
            // Re-checks the account type at click time, since the session can change after the
            // button was last shown.
            if (controller.Session?.AccountType != LoginAccountType.Owner) return;
            try { ExternalBrowser.Open(controller.DeviceManagementUrl); }
            catch { feedback.Text = L.T("无法打开默认浏览器"); feedback.Visible = true; }
        };
        var repair = Ui.Button("修复工具", L.Chinese ? 155 : 180);
        repair.Click += (_, _) => {
            // The modal dialog is disposed when ShowDialog returns.
            using var dialog = new QuarirelLoopbackRepair(false);
            dialog.ShowDialog(this);
        };
        announcement.Click += (_, _) => showAnnouncement();
        actions.Controls.AddRange([logs, announcement, repair, manageDevices]);
        diagnosticsFlow.Controls.Add(actions);
        diagnosticsFlow.Controls.Add(reportRow);
        Configure(feedback);
        feedback.Tag = "muted";
        feedback.Visible = false;
        diagnosticsFlow.Controls.Add(feedback);

        AddCard("自动分流", out var rulesFlow);
        var statsLayout = new TableLayoutPanel {
            ColumnCount = 3, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new(0, 0, 0, 10)
        };
        statsLayout.RowStyles.Add(new(SizeType.AutoSize));
        // One 33.333% column per counter; each cell stacks a large bold number over a muted
        // caption chosen by which counter label is being filled.
        foreach (var count in new[] { proxyCount, directCount, cidrCount }) {
            statsLayout.ColumnStyles.Add(new(SizeType.Percent, 33.333f));
            var cell = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty
            };
            count.AutoSize = true;
            count.Font = new(Font.FontFamily, 20, FontStyle.Bold);
            count.Margin = new(4, 0, 4, 5);
            cell.Controls.Add(count);
            cell.Controls.Add(TextLabel(L.T(count == proxyCount ? "代理域名" : count == directCount ? "直连域名" : "IP 网段"), true));
            statsLayout.Controls.Add(cell);
        }
        rulesFlow.Controls.Add(statsLayout);
        Configure(ruleMeta);
        ruleMeta.Tag = "muted";
        rulesFlow.Controls.Add(ruleMeta);
        Configure(rulesUpdated);
        rulesUpdated.Tag = "muted";
        rulesFlow.Controls.Add(rulesUpdated);
        var updateRules = Ui.Button("立即更新", 160);
        rulesFlow.Controls.Add(updateRules);
        Configure(rulesFeedback);
        rulesFeedback.Tag = "muted";
        rulesFeedback.Visible = false;
        rulesFlow.Controls.Add(rulesFeedback);
        // The button stays disabled during the await so refreshes cannot overlap; IsDisposed
        // checks cover the window closing mid-refresh, and cancellation from lifetime is ignored.
        updateRules.Click += async (_, _) => {
            updateRules.Enabled = false;
            updateRules.Text = L.T("正在更新…");
            rulesFeedback.Visible = false;
            try {
                // force: true requests the refresh on demand; the returned flag only selects the
                // success or failure message.
                bool updated = await controller.Catalog.RefreshRules(lifetime.Token, force: true);
                if (!IsDisposed) {
                    rulesFeedback.Text = L.T(updated ? "分流规则更新成功，下次连接时生效"
                        : "分流规则更新失败，继续使用本地规则");
                    rulesFeedback.Visible = true;
                    RefreshState();
                }
            } catch (OperationCanceledException) { }
            finally {
                if (!IsDisposed) {
                    updateRules.Enabled = true;
                    updateRules.Text = L.T("立即更新");
                }
            }
        };

        AddCard("白名单", out var domainsFlow);
        domainsFlow.Controls.Add(TextLabel(L.T("每行填写一条，自动模式下优先走节点，填写后点击“保存规则”。\n" +
            "域名例如 xxx.com，包含 www.xxx.com 等子域名，省略 https:// 和网页路径。\n" +
            "IP 例如 1.2.3.4，访问该 IP 的流量走代理。\n" +
            "网段例如 1.2.3.0/24，覆盖 1.2.3.0 至 1.2.3.255。"), true));
        // Loaded from the saved list, one rule per line; MaxLength caps the pasted text at 131072
        // characters.
        domains = new TextBox {
            Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 165, MaxLength = 131072,
            Text = string.Join(Environment.NewLine, controller.Preferences.LocalDomains),
            AcceptsReturn = true, Margin = new(4, 12, 4, 12)
        };
        domainsFlow.Controls.Add(domains);
        var save = Ui.Button("保存规则", 160);
        save.MinimumSize = new(160, 42);
        Theme.Primary(save);
        domainsFlow.Controls.Add(save);
        var domainFeedback = TextLabel("", true);
        domainFeedback.Visible = false;
        domainsFlow.Controls.Add(domainFeedback);
        save.Click += async (_, _) => {
            // Ignored while the controller reports it is busy.
            if (controller.Busy) return;
            save.Enabled = false;
            try {
                var lines = domains.Text.Split('\n');
                for (var index = 0; index < lines.Length; ++index) {
                    if (string.IsNullOrWhiteSpace(lines[index])) continue;
                    try { Validation.LocalRule(lines[index].Trim().ToLowerInvariant()); }
                    catch (FormatException error) {
                        var prefix = L.Chinese ? $"第 {index + 1} 行：" : $"Line {index + 1}: ";
                        // Rethrown with the line prefix; the outer catch shows a FormatException
                        // message as is, so validation stops at the first bad line and nothing is
                        // saved.
                        throw new FormatException(prefix + L.Error(error.Message));
                    }
                }
                // The old list is kept so a failed save restores it in memory before rethrowing,
                // which produces the generic failure message.
                var previous = controller.Preferences.LocalDomains;
                controller.Preferences.LocalDomains = Validation.LocalDomains(domains.Text);
                try { controller.SavePreferences(); }
                catch { controller.Preferences.LocalDomains = previous; throw; }
                // Rewrites the box from the stored list so it shows exactly what was saved.
                domains.Text = string.Join(Environment.NewLine,
                    controller.Preferences.LocalDomains);
                domainFeedback.ForeColor = Color.SeaGreen;
                domainFeedback.Text = L.T("规则已保存");
                // Reconnects in the current mode so the saved rules reach a live connection; a
                // failure here also reaches the catch and shows the generic failure text even
                // though the rules were saved.
                if (controller.Connected) await controller.Connect(controller.Mode);
            } catch (Exception error) {
                domainFeedback.ForeColor = Color.OrangeRed;
                domainFeedback.Text = error is FormatException ? error.Message : L.T("规则保存失败，旧配置已保留");
            } finally {
                if (!IsDisposed) {
                    domainFeedback.Visible = true;
                    save.Enabled = true;
                }
            }
        };
        // Width is recomputed on every viewport resize.
        viewport.SizeChanged += (_, _) => FitWidth();
        controller.Changed += RefreshState;
        controller.Catalog.RulesChanged += RefreshState;
        // Unsubscribing matters because the controller outlives this window and would otherwise
        // keep calling RefreshState on it.
        FormClosed += (_, _) => {
            controller.Changed -= RefreshState;
            controller.Catalog.RulesChanged -= RefreshState;
            lifetime.Cancel();
            lifetime.Dispose();
        };
        Theme.Apply(this);
        FitWidth();
        RefreshState();
        // Reads the device code once the window is visible; null becomes a not-yet-generated text
        // and any exception a could-not-read text, then RefreshState shows it.
        Shown += async (_, _) => {
            try { deviceCode = await controller.ReadDeviceSuffixAsync() ?? L.T("尚未生成"); }
            catch { deviceCode = L.T("无法读取"); }
            RefreshState();
        };
        // Forces layout at the final width, then fits the window height to the content, capped 24
        // pixels below the working-area height, and centers it; e.g. content bottom 900 + padding
        // 20 + title bar 40 = 960, which on a 768-high working area becomes 744 and the viewport
        // scrolls.
        Shown += (_, _) => {
            FitWidth();
            content.PerformLayout();
            viewport.PerformLayout();
            var workingArea = Screen.FromControl(this).WorkingArea;
            var disconnectedClientHeight = content.Bottom + viewport.Padding.Bottom;
            var titleBarHeight = Height - ClientSize.Height;
            Height = Math.Min(disconnectedClientHeight + titleBarHeight, workingArea.Height - 24);
            Location = new(workingArea.Left + (workingArea.Width - Width) / 2,
                workingArea.Top + (workingArea.Height - Height) / 2);
            // Returns to the top, since layout changes may have scrolled the viewport.
            viewport.AutoScrollPosition = Point.Empty;
        };
        Ui.CompleteWindow(this);
    }

    private static void Configure(Label label) {
        label.AutoSize = true;
        label.Margin = new(4, 4, 4, 8);
    }

    /// <summary>
    /// Muted text is 9.5 points and tagged "muted"; normal text is 10.5 points with no tag.
    /// </summary>
    private Label TextLabel(string text, bool muted) {
        var label = new Label { Text = text };
        label.Font = new(Font.FontFamily, muted ? 9.5f : 10.5f);
        label.Tag = muted ? "muted" : null;
        Configure(label);
        return label;
    }

    /// <summary>
    /// Each card is a padded Panel holding one top-down flow whose first child is the bold title;
    /// callers add their controls to the returned flow.
    /// </summary>
    private void AddCard(string title, out FlowLayoutPanel flow) {
        var card = new Panel {
            Tag = "card", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new(20), Margin = new(0, 0, 0, 16)
        };
        flow = new() {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Margin = Padding.Empty, Location = new(20, 20)
        };
        flow.Controls.Add(new Label {
            Text = L.T(title), Font = new(Font.FontFamily, 13, FontStyle.Bold), AutoSize = true,
            Margin = new(4, 0, 4, 14)
        });
        card.Controls.Add(flow);
        cards.Add(card);
        content.Controls.Add(card);
    }

    private void FitWidth() {
        // The readonly fields are null until the constructor assigns them, so a call before then
        // returns without doing anything.
        if (viewport == null || content == null) return;
        const int Minimum = 240;
        // Reserves the scrollbar width whether or not it is showing; e.g. client width 760 −
        // padding 56 − scrollbar 17 = 687, never below 240.
        var width = Math.Max(Minimum, viewport.ClientSize.Width - viewport.Padding.Horizontal
            - SystemInformation.VerticalScrollBarWidth);
        content.MinimumSize = new(width, 0);
        content.MaximumSize = new(width, 0);
        foreach (var card in cards) {
            card.MinimumSize = new(width, 0);
            card.MaximumSize = new(width, 0);
            var flow = (FlowLayoutPanel)card.Controls[0];
            var cardContent = width - card.Padding.Horizontal;
            flow.MinimumSize = new(cardContent, 0);
            flow.MaximumSize = new(cardContent, 0);
            foreach (Control child in flow.Controls) {
                // Labels get a maximum width so AutoSize wraps them, text boxes a fixed width, the
                // report row a pinned width, other tables the full width, and nested flows a
                // pinned width; with width 687 and card padding 40, a label with margin 8 wraps at
                // 639.
                if (child is Label) child.MaximumSize = new(Math.Max(1, cardContent - child.Margin.Horizontal), 0);
                else if (child is TextBox) child.Width = Math.Max(1, cardContent - child.Margin.Horizontal);
                else if (child == reportRow)
                    reportRow.MinimumSize = reportRow.MaximumSize = new(Math.Max(1, cardContent - reportRow.Margin.Horizontal), 0);
                else if (child is TableLayoutPanel) child.Width = cardContent;
                else if (child is FlowLayoutPanel) child.MinimumSize = child.MaximumSize = new(cardContent, 0);
            }
        }
    }

    /// <summary>
    /// Recomputes every status text from current controller and catalog state; it returns early
    /// once the form is disposed, since events can still arrive late.
    /// </summary>
    private void RefreshState() {
        if (IsDisposed) return;
        var session = controller.Session;
        var profile = session?.Login;
        var accountType = session?.AccountType ?? LoginAccountType.Unknown;
        manageDevices.Visible = accountType == LoginAccountType.Owner;
        var subAccount = accountType == LoginAccountType.SubAccount;
        var account = subAccount ? L.T("子账号")
            : accountType == LoginAccountType.Owner ? L.T("主账号") : L.T("未知");
        // The controller's suffix is preferred; the field is used only while that is null.
        var deviceLine = L.T("设备码：") + " " + (controller.DeviceSuffix ?? deviceCode);
        deviceSuffix.Text = deviceLine;
        // The standalone device label shows only while logged out; once signed in, the same line
        // is embedded in the details text.
        deviceSuffix.Visible = session == null;
        // Shows the profile name (email for sub-accounts or when the name is missing), the VIP
        // level from "level" or else "class" with a dash fallback, the account type, the balance
        // except for sub-accounts, status with mode, and the active connection name.
        details.Text = (session == null ? L.T("未登录")
            : (subAccount ? session.Email : (string?)profile?["name"] ?? session.Email)
              + " · VIP:" + ((string?)(profile?["level"] ?? profile?["class"]) ?? "—")) +
            (session == null ? "" : "\n" + L.T("账号类型") + ": " + account + " · " + deviceLine) +
            (session == null || subAccount ? "" : "\n" + L.T("账户余额") + ": " + session.Money) +
            "\n" + L.Error(controller.Status) + " · " + L.Mode(controller.Mode) +
            "\n" + L.T("连接详情") + ": " + (controller.Active?.Name ?? "—");
        // Enabled only when the controller returns an announcement for this call.
        announcement.Enabled = controller.Announcement(false) != null;
        var rules = controller.Catalog.Rules;
        // "N0" formats whole numbers with group separators for the current culture, e.g. 12345 as
        // "12,345".
        proxyCount.Text = rules.ProxyDomains.Length.ToString("N0");
        directCount.Text = rules.DirectDomains.Length.ToString("N0");
        cidrCount.Text = rules.DirectCidrs.Length.ToString("N0");
        ruleMeta.Text = L.T("分流规则") + ": " + rules.Revision + "\n" + L.T(controller.Catalog.RuleStatus) +
            " · Mihomo v1.19.33";
        // The last successful update is converted to local time, or a not-yet-updated text is
        // shown when there is none.
        rulesUpdated.Text = L.T("最后更新成功时间") + ": " + (controller.Catalog.LastRulesSuccess?.ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss") ?? L.T("尚未成功更新"));
    }
}
