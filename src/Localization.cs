/*
 * Turns UI texts into the language of the current UI culture, where each text's Chinese form is
 * its own key into one static English table. T does an exact lookup and hands back anything it
 * cannot find, so a server reason or node name passes through unchanged. Mode picks one of three
 * fixed keys for a ConnectionMode and sends it through T. Error adds two steps for messages built
 * at run time: a "第 N 行：" prefix is split off and translated on its own, and runs of digits are
 * swapped for numbered placeholders so one key covers every HTTP status or wait time. The culture
 * is read again on every call, so nothing here caches a language choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Quarirel
{
    /// <summary>
    /// Chinese texts are the keys, so a Chinese UI culture shows them unchanged and every other
    /// culture gets the English text. A text without an entry (a server's reason, a node name) is
    /// shown as given.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// TwoLetterISOLanguageName is "zh" for every Chinese culture, such as zh-CN or zh-TW, so
        /// all of them keep the keys. CurrentUICulture belongs to the calling thread, so a thread
        /// with a different culture gets the other language.
        /// </summary>
        public static bool Chinese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
        /// <summary>
        /// Goes through T like any other key, so outside Chinese it gives the table's "Quarirel
        /// Cloud".
        /// </summary>
        public static string Title => T("河对岸云服务");

        /// <summary>
        /// Returns null for null, the key itself under a Chinese culture, and the key itself when
        /// the table has no entry. The table compares strings ordinally, so a key that differs by
        /// one character, space or punctuation mark is shown untranslated.
        /// </summary>
        public static string T(string key)
        {
            // The null test comes before TryGetValue because Dictionary throws on a null key;
            // under a Chinese culture the table is not consulted at all.
            return !Chinese && key != null && English.TryGetValue(key, out var text) ? text : key;
        }

        /// <summary>
        /// Maps a connection mode to its tray or settings label.
        /// </summary>
        public static string Mode(ConnectionMode mode)
        {
            // Every value other than Automatic and Global, Tun included, falls to the last key; so
            // a cast outside 0..2, such as (ConnectionMode)5, still shows "TUN 模式", or "TUN Mode"
            // in English.
            return T(mode == ConnectionMode.Automatic ? "自动模式" : mode == ConnectionMode.Global ? "全局模式" : "TUN 模式");
        }

        /// <summary>
        /// Besides fixed keys, a message whose numbers vary (HTTP status, seconds) is looked up
        /// with each number replaced by {0}, {1}…, and a "第 N 行：" prefix is translated apart
        /// from the message it introduces.
        /// </summary>
        public static string Error(string message)
        {
            // An exact key is tried before any templating, because some fixed keys contain digits
            // of their own. For example "oU 必须是 1–32 个入口" would become "oU 必须是 {0}–{1} 个入口" after
            // templating and miss its entry, while the exact check finds it. Null or empty input
            // goes to T, which returns it unchanged.
            if (Chinese || string.IsNullOrEmpty(message) || English.ContainsKey(message)) return T(message);
            // \A and \z anchor the whole message, and Singleline lets the tail span newlines. The
            // tail (.+) needs at least one character, so a bare prefix such as "第 12 行：" does not
            // match here and goes on to templating instead.
            var line = Regex.Match(message, @"\A(第 \d+ 行：)(.+)\z", RegexOptions.Singleline);
            if (line.Success) return Error(line.Groups[1].Value) + Error(line.Groups[2].Value);
            // Holds the digit runs in the order they appear; index i becomes placeholder {i}.
            var numbers = new List<object>();
            // Each maximal run of digits becomes the next placeholder. Example: "上传过于频繁，请在 30
            // 秒后重试" becomes "上传过于频繁，请在 {0} 秒后重试" with numbers ["30"]. The runs are kept as
            // strings, so leading zeros survive unchanged. In .NET, \d matches any Unicode decimal
            // digit, not only ASCII 0–9.
            var template = Regex.Replace(message, @"\d+", match => { numbers.Add(match.Value); return "{" + (numbers.Count - 1) + "}"; });
            // Format puts the captured digits back into the English text, giving "Too many
            // uploads. Try again in 30 seconds." for the example above. If the message has no
            // digits, or its template has no entry, the original message is returned, not the
            // template. An English value may only use placeholder indices that its key also has;
            // otherwise string.Format throws a FormatException.
            return numbers.Count > 0 && English.TryGetValue(template, out var text) ? string.Format(CultureInfo.InvariantCulture, text, numbers.ToArray()) : message;
        }

        /// <summary>
        /// Each key is the exact Chinese text that callers pass in, including full-width
        /// punctuation, ellipses and embedded \n. Keys with varying numbers are written with
        /// {0}-style placeholders and are reached only through Error, never through T. With
        /// indexer-style initializers, a repeated key does not throw; the later value silently
        /// replaces the earlier one.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            // Tray menu, status and notices
            ["河对岸云服务"] = "Quarirel Cloud", ["登录…"] = "Sign In…", ["停止代理"] = "Stop Proxy", ["重试连接"] = "Retry Connection",
            ["复制终端代理命令"] = "Copy Terminal Proxy Command", ["设置…"] = "Settings…", ["测试服务器延迟"] = "Test Server Latency",
            ["正在测试延迟…"] = "Testing latency…", ["服务器列表"] = "Servers", ["退出客户端"] = "Quit", ["自动模式"] = "Automatic Mode",
            ["全局模式"] = "Global Mode", ["TUN 模式"] = "TUN Mode", ["Win7 支持自动 / 全局模式，不开放 TUN。"] = "Windows 7 supports Automatic and Global modes; TUN is not available.",
            ["代理可用，配置待确认"] = "Proxy available, configuration unconfirmed", ["代理恢复失败"] = "Proxy recovery failed",
            ["系统代理设置已变更"] = "System proxy settings changed", ["正在恢复代理…"] = "Recovering proxy…", ["正在切换线路…"] = "Switching server…",
            ["已连接"] = "Connected", ["正在连接"] = "Connecting", ["正在连接…"] = "Connecting…", ["正在断开"] = "Disconnecting",
            ["正在登录…"] = "Signing in…", ["未连接"] = "Not connected", ["关闭续费窗口后方可开启 TUN 模式"] = "Close the renewal window to turn on TUN mode",
            ["正在更新线路…"] = "Updating servers…", ["更新服务器线路"] = "Update Servers", ["官网续费"] = "Renew", ["套餐已到期"] = "Plan expired",
            ["套餐到期"] = "Plan expires", ["余额"] = "Balance", ["子账号"] = "Sub-account", ["主账号"] = "Main account", ["设备码："] = "Device code:",
            ["退出账号"] = "Sign Out", ["请先登录"] = "Please sign in first", ["暂无线路，请更新服务器线路"] = "No servers yet. Update servers.",
            ["操作失败，请稍后重试"] = "The operation failed. Please try again later.", ["节点更新成功"] = "Servers updated",
            ["更新河对岸配置文件成功"] = "Quarirel configuration updated", ["暂无网站公告"] = "No announcements",
            ["子账号请联系主账号持有人续费"] = "Sub-accounts are renewed by the main account holder.",
            ["TUN 路由尚未关闭，请稍后重试官网续费"] = "TUN routing is still on. Try renewing again shortly.",
            ["代理命令已复制"] = "Proxy command copied", ["延迟测试完成"] = "Latency test finished",
            ["当前线路连接失败，请尝试切换其他线路，或稍后重新连接。"] = "Unable to connect to this server. Try selecting another server or reconnecting later.",
            // Login, configuration source and toast
            ["登录河对岸云服务"] = "Sign in to Quarirel Cloud", ["使用邮箱登录，自动获取可用线路。"] = "Sign in with your email to get your servers automatically.",
            ["邮箱"] = "Email", ["密码"] = "Password", ["忘记密码"] = "Forgot password", ["登录"] = "Sign In", ["登录中…"] = "Signing in…",
            ["注册"] = "Register", ["前往官网管理设备"] = "Manage devices on the website", ["无法打开默认浏览器"] = "Unable to open the default browser",
            ["尚未生成"] = "not yet generated", ["无法读取"] = "unavailable", ["请输入邮箱和密码"] = "Enter your email and password",
            ["已登录，但账户未能保存"] = "Signed in, but the account could not be saved", ["配置来源"] = "Configuration Source",
            ["输入配置来源的 HTTPS 网址；留空使用默认地址。当前配置域名："] = "Enter the HTTPS address of the configuration source; leave it empty for the default. Current source:",
            ["取消"] = "Cancel", ["确定"] = "OK", ["正在更新配置…"] = "Updating configuration…", ["更新河对岸配置文件失败"] = "Updating the Quarirel configuration failed",
            ["网络或缓存写入失败"] = "network or cache write failure", ["关闭"] = "Close", ["开机自启"] = "Start with Windows",
            ["开机自启设置失败，请重试"] = "Could not change start with Windows. Please try again.",
            // Settings
            ["读取中…"] = "Reading…", ["管理设备"] = "Manage Devices", ["河对岸云服务设置"] = "Quarirel Cloud Settings", ["连接与分流设置"] = "Connection and Routing",
            ["连接状态"] = "Connection", ["自动模式仅代理匹配域名，其余直连；全局模式代理系统代理流量。"] = "Automatic mode proxies matching domains and connects the rest directly; Global mode proxies all system proxy traffic.",
            ["开启 TUN 时请求管理员授权，停止后结束辅助进程，无需安装服务。"] = "TUN mode asks for administrator approval and ends its helper when stopped; no service is installed.",
            ["诊断与公告"] = "Diagnostics and Announcements", ["上传日志"] = "Upload Logs", ["查看最新公告"] = "Latest Announcement", ["报告编号"] = "Report ID",
            ["修复工具"] = "Repair Tool", ["自动分流"] = "Automatic Routing", ["代理域名"] = "Proxy domains", ["直连域名"] = "Direct domains", ["IP 网段"] = "IP ranges",
            ["立即更新"] = "Update Now", ["正在更新…"] = "Updating…", ["分流规则更新成功，下次连接时生效"] = "Routing rules updated; they apply on the next connection.",
            ["分流规则更新失败，继续使用本地规则"] = "Updating routing rules failed; local rules stay in use.", ["白名单"] = "Allow List",
            ["每行填写一条，自动模式下优先走节点，填写后点击“保存规则”。\n" + "域名例如 xxx.com，包含 www.xxx.com 等子域名，省略 https:// 和网页路径。\n" +
                "IP 例如 1.2.3.4，访问该 IP 的流量走代理。\n" + "网段例如 1.2.3.0/24，覆盖 1.2.3.0 至 1.2.3.255。"] =
                "One entry per line; in Automatic mode these go through the server. Click \"Save Rules\" when done.\n" +
                "A domain such as xxx.com also covers subdomains like www.xxx.com; leave out https:// and paths.\n" +
                "An IP such as 1.2.3.4 sends traffic to that IP through the proxy.\n" + "A range such as 1.2.3.0/24 covers 1.2.3.0 to 1.2.3.255.",
            ["保存规则"] = "Save Rules", ["第 {0} 行："] = "Line {0}: ", ["规则已保存"] = "Rules saved", ["规则保存失败，旧配置已保留"] = "Saving rules failed; the previous rules are kept.",
            ["未知"] = "Unknown", ["未登录"] = "Not signed in", ["账号类型"] = "Account type", ["账户余额"] = "Balance", ["连接详情"] = "Server",
            ["分流规则"] = "Routing rules", ["最后更新成功时间"] = "Last successful update", ["尚未成功更新"] = "not yet updated",
            ["内置规则"] = "Built-in rules", ["缓存规则"] = "Cached rules", ["最近检查失败，继续使用本地规则"] = "Last check failed; local rules stay in use",
            // Update, renewal and announcement windows
            ["客户端更新"] = "Client Update", ["最新版本"] = "Latest version", ["当前版本"] = "Current version", ["前往下载"] = "Download",
            ["稍后再说"] = "Later", ["立即升级"] = "Upgrade Now", ["正在下载安装包…"] = "Downloading the package…", ["正在校验并准备安装…"] = "Verifying and preparing the installation…",
            ["升级未完成，请重试或前往下载。"] = "The upgrade did not finish. Try again or download it.", ["升级失败，已恢复旧版本。"] = "The upgrade failed; the previous version was restored.",
            ["升级未完成，请检查安装日志或重新运行安装包。"] = "The upgrade did not finish. Check the setup log or run the installer again.",
            ["后退"] = "Back", ["前进"] = "Forward", ["刷新"] = "Refresh", ["网站公告"] = "Announcement", ["我知道了"] = "Got It", ["网页续费"] = "Renew on Website",
            ["正在加载…"] = "Loading…", ["续费窗口初始化时间较长，请稍等或关闭后重开。"] = "The renewal window is taking long to start. Wait, or close and reopen it.",
            ["页面加载超时，请点击「刷新」重试。"] = "The page timed out. Click Refresh to try again.", ["页面加载失败，请检查网络后点击刷新。"] = "The page failed to load. Check your network and click Refresh.",
            ["公告内容为空"] = "This announcement has no content.",
            // Log upload
            ["诊断日志发送给支持团队。"] = "Diagnostic logs will be sent to the support team.", ["正在上传…"] = "Uploading…",
            ["登录凭据无效或已过期。可以重新登录，或现在匿名发送。是否匿名发送？"] = "Your sign-in is invalid or expired. You can sign in again, or send anonymously now. Send anonymously?",
            ["日志上传失败，请检查网络后重试"] = "Uploading logs failed. Check your network and try again.", ["暂时无法复制，请重试"] = "Could not copy right now. Please try again.",
            ["日志已上传。联系支持时请提供报告编号。"] = "Logs uploaded. Give the report ID when contacting support.", ["复制"] = "Copy", ["暂无日志"] = "No logs yet",
            ["服务器拒绝了日志格式"] = "The server rejected the log format", ["日志上传未获授权"] = "Log upload not authorized",
            ["账号或设备状态异常，无法上传日志"] = "The account or device cannot upload logs", ["日志仍然超过服务器大小限制"] = "The logs still exceed the server's size limit",
            ["服务器不接受当前日志格式"] = "The server does not accept this log format", ["日志服务暂时不可用，请稍后重试"] = "The log service is unavailable. Please try again later.",
            ["服务器未返回有效的报告编号"] = "The server returned no valid report ID", ["上传过于频繁，请在 {0} 秒后重试"] = "Too many uploads. Try again in {0} seconds.",
            ["上传过于频繁，请稍后重试"] = "Too many uploads. Please try again later.", ["登录凭据无效或已过期"] = "Your sign-in is invalid or expired",
            // Sign-in, subscription and configuration failures
            ["登录请求失败（HTTP {0}）"] = "Sign-in request failed (HTTP {0})", ["订阅请求失败（HTTP {0}）"] = "Subscription request failed (HTTP {0})",
            ["配置下载失败（HTTP {0}）"] = "Configuration download failed (HTTP {0})", ["登录被拒绝"] = "Sign-in was refused",
            ["请求过于频繁，请稍后重试"] = "Too many requests. Please try again later.", ["账号不可用，请联系客服"] = "This account is unavailable. Please contact support.",
            ["登录设备数量已达上限，请在官网移除旧设备后重试"] = "The device limit is reached. Remove an old device on the website and try again.",
            ["套餐设备数量已满，请在官网管理设备或升级套餐"] = "Your plan's devices are all in use. Manage devices on the website or upgrade the plan.",
            ["子账号设备数量已达上限，请联系主账号持有人"] = "This sub-account's device limit is reached. Contact the main account holder.",
            ["子账号已停用，请联系主账号持有人"] = "This sub-account is disabled. Contact the main account holder.",
            ["子账号已绑定其他设备，请联系主账号持有人"] = "This sub-account is bound to another device. Contact the main account holder.", ["此设备已被移出账号，请在官网管理设备"] = "This device was removed from the account. Manage devices on the website.",
            ["登录入口暂时无法连接，请稍后重试"] = "The sign-in service cannot be reached. Please try again later.", ["Enlink 缺失或解密失败"] = "The subscription link is missing or could not be decrypted",
            ["服务端重复签发同一订阅地址，本次更新已结束"] = "The server issued the same subscription link again; this update has stopped.",
            ["订阅解析失败：没有可用的 VLESS、Hy2 或 AnyTLS 节点"] = "Reading the subscription failed: no usable VLESS, Hy2 or AnyTLS servers",
            ["订阅没有可用的 VLESS、Hy2 或 AnyTLS 节点；这不表示无套餐"] = "The subscription has no usable VLESS, Hy2 or AnyTLS servers; this does not mean the plan has ended",
            ["地址格式无效"] = "Invalid address", ["地址格式无效，必须使用 HTTPS"] = "Invalid address; HTTPS is required", ["域名配置超过上限"] = "The domain configuration is too large",
            ["oU 必须是 1–32 个入口"] = "oU must list 1–32 entries", ["rU 必须是 HTTPS 地址"] = "rU must be an HTTPS address",
            ["分流规则格式无效"] = "Invalid routing rules", ["分流规则版本无效"] = "Invalid routing rules revision", ["分流规则更新间隔无效"] = "Invalid routing rules interval",
            ["域名规则格式无效"] = "Invalid domain rule", ["域名规则不能是 IP"] = "A domain rule cannot be an IP", ["请输入有效的小写域名，国际化域名使用 Punycode"] = "Enter a valid lowercase domain; use Punycode for international domains",
            ["IP 网段格式无效"] = "Invalid IP range", ["日期格式无效"] = "Invalid date", ["自定义规则超过 128 KiB"] = "Custom rules exceed 128 KiB",
            ["自定义规则超过 1000 个"] = "More than 1000 custom rules", ["自定义规则中的 IP 或网段格式无效"] = "Invalid IP or range in the custom rules",
            // Core, local network and TUN failures
            ["本机连接代理核心超时，请上传日志联系支持"] = "Connecting to the local proxy core timed out. Upload logs and contact support.",
            ["本机网络连接异常，代理暂时无法启动。请重试，或上传日志联系支持。"] = "Local networking is not working, so the proxy cannot start. Try again, or upload logs and contact support.",
            ["核心配置校验超时"] = "Checking the core configuration timed out", ["节点或分流配置不被核心接受，请切换线路"] = "The core rejected the server or routing configuration. Select another server.",
            ["核心停止超时"] = "Stopping the core timed out", ["无法管理核心进程，请关闭客户端后重新启动"] = "The core process cannot be managed. Quit and restart the client.",
            ["找不到 Mihomo 核心，请重新解压完整客户端"] = "The Mihomo core is missing. Extract the complete client again.", ["核心启动失败，请查看加密诊断日志"] = "The core failed to start. See the encrypted diagnostic log.",
            ["本地端口持续被占用，请关闭占用程序后重试"] = "Local ports stay in use. Close the program using them and try again.", ["核心启动等待超时，请稍后重试"] = "The core took too long to start. Please try again later.",
            ["代理节点域名解析失败，请尝试切换线路"] = "The server's domain could not be resolved. Try another server.",
            ["网站域名解析失败，请稍后重试；持续失败请上传日志联系支持"] = "Website domains could not be resolved. Try again later; if it persists, upload logs and contact support.",
            ["TUN 模式仅支持 Windows 10 和 Windows 11"] = "TUN mode needs Windows 10 or Windows 11", ["TUN 仅支持 Windows 10 和 Windows 11"] = "TUN needs Windows 10 or Windows 11",
            ["不支持的 TUN 操作"] = "Unsupported TUN operation", ["TUN 核心启动失败，请检查 Wintun 驱动"] = "The TUN core failed to start. Check the Wintun driver.",
            ["TUN 网卡或路由未就绪，请重试或查看加密日志"] = "The TUN adapter or routes are not ready. Try again or see the encrypted log.", ["TUN 操作失败，请查看加密日志"] = "The TUN operation failed. See the encrypted log.",
            ["已取消管理员授权，TUN 未开启"] = "Administrator approval was cancelled; TUN is off", ["无法启动 TUN 辅助进程"] = "The TUN helper could not start",
            ["TUN 辅助进程未运行"] = "The TUN helper is not running", ["TUN 操作失败"] = "The TUN operation failed", ["TUN 响应超时，请重试"] = "TUN did not respond in time. Please try again.",
            ["TUN 尚未完全停止，请稍后重试"] = "TUN has not fully stopped yet. Please try again shortly.",
            // Loopback repair tool
            ["本机回环连接检测"] = "Local Loopback Check", ["代理恢复后本机回环连接仍然异常，已暂停自动重试。"] = "Local loopback connections still fail after recovery, so automatic retries are paused.",
            ["检测本机 127.0.0.1 回环连接是否正常；代理核心只通过它与客户端通信。"] = "Checks that connections to 127.0.0.1 work; the client talks to the proxy core only through them.",
            ["正在检测…"] = "Checking…", ["重新检测"] = "Check Again", ["本机回环连接正常"] = "Local loopback works", ["本机回环连接超时"] = "Local loopback timed out",
            ["本机回环连接出错"] = "Local loopback failed", ["检测未能完成"] = "The check could not finish",
            ["如果代理仍无法使用，请在托盘菜单点击“重试连接”，仍失败时上传日志联系支持。"] = "If the proxy still does not work, click Retry Connection in the tray menu; if that fails, upload logs and contact support.",
            ["安全软件、防火墙或网络过滤驱动可能拦截了 127.0.0.1 连接。请暂时关闭其网络防护或将本客户端加入信任列表，然后重新检测。"] = "Security software, a firewall or a network filter driver may be blocking 127.0.0.1. Pause its network protection or trust this client, then check again.",
            ["Windows 网络组件可能已损坏。请以管理员身份运行“netsh winsock reset”，重启电脑后重新检测。"] = "Windows networking may be damaged. Run \"netsh winsock reset\" as administrator, restart the computer, then check again.",
            ["请重新检测；持续失败请上传日志联系支持。"] = "Check again; if it keeps failing, upload logs and contact support.",
            ["检测端口"] = "Test port", ["阶段"] = "Stage", ["耗时"] = "Time", ["错误"] = "Error",
        };
    }
}
