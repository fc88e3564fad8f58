/*
 * Holds copied proxy settings fields, and an exception reporting a failed WinINet proxy query with
 * its option and Win32 error code.
 */
using System;
using System.ComponentModel;

namespace Quarirel {
    public sealed class ProxySnapshot { public int Flags; public string Server; public string Bypass; public string Pac; }
    internal sealed class ProxySettingsQueryException : Win32Exception {
        internal ProxySettingsQueryException(ProxyQueryOption option, int error)
            : base(error, string.Format("WinINet query option={0} ({1}), win32={2}: {3}", option, (int)option, error, new Win32Exception(error).Message)) {}
    }
}
