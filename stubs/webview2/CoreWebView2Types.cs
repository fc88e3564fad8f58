// Stands in for the WebView2 control's Core types (Microsoft.Web.WebView2.Core) off Windows:
// the environment, its options, the settings, the event arguments and enums that BrowserWindow uses.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // Views of one environment share its cookies, as they share a browser profile.
        internal readonly CookieContainer Cookies = new CookieContainer();
        internal readonly bool NoProxy;

        internal CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The runtime creates the profile folder and fails when it cannot.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            string arguments = " " + (options == null ? "" : options.AdditionalBrowserArguments) + " ";
            NoProxy = arguments.Contains(" --no-proxy-server ");
        }

        /// <summary>browserExecutableFolder picks a runtime, and there is none here.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() => new CoreWebView2Environment(userDataFolder, options));
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>
    /// Kept as set: the text view runs no script, has no menus, dev tools, host objects, web
    /// messages or status bar, so every switch already holds in its "off" state.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, CertificateIsInvalid = 5, Timeout = 7, ConnectionAborted = 9, ConnectionReset = 10,
        CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14, RedirectFailed = 15
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id, bool user) { Uri = uri; NavigationId = id; IsUserInitiated = user; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        /// <summary>True when the user clicked a link or a form button on the page.</summary>
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool success, int status, CoreWebView2WebErrorStatus error)
        {
            NavigationId = id; IsSuccess = success; HttpStatusCode = status; WebErrorStatus = error;
        }
        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        /// <summary>0 when no response arrived or the page was not fetched over HTTP.</summary>
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }
}
