using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    internal static class VersionCheck
    {
        /// <summary>
        /// The version info carries two signed envelopes of at most 16 KiB each plus the notes.
        /// </summary>
        const int ResponseLimit = 256 * 1024;

        /// <summary>
        /// Compares dotted numeric versions part by part; a missing part counts as 0, so "3.2.0"
        /// equals the file version "3.2.0.0", and null is lower than any version. A part that is
        /// not a number throws FormatException.
        /// </summary>
        internal static int Compare(string a, string b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            var left = Parts(a); var right = Parts(b);
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int order = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
                if (order != 0) return order < 0 ? -1 : 1;
            }
            return 0;
        }

        static long[] Parts(string version)
        {
            return version.Split('.').Select(part => long.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Reads the version info (DESIGN 3.6) and returns an offer only for a version newer than
        /// this client. The signed installer and portable releases are attached when they verify
        /// and name the offered version. Checking for updates is optional, so every failure,
        /// cancellation included, means no offer.
        /// </summary>
        internal static async Task<UpdateOffer> Fetch(ITransport transport, CancellationToken token, string url)
        {
            try
            {
                var reply = await transport.Send(url ?? Product.VersionUrl, null, ResponseLimit, 25, token).ConfigureAwait(false);
                if (reply.Status != 200) return null;
                var info = Validation.Json(reply.Body);
                var version = (string)info["version"];
                if (version == null || !System.Text.RegularExpressions.Regex.IsMatch(version, "\\A[0-9]{1,5}(\\.[0-9]{1,5}){2}\\z") ||
                    Compare(version, Product.Version) <= 0) return null;
                var os = Environment.OSVersion.Version.ToString();
                var architecture = Environment.Is64BitOperatingSystem ? "x86_64" : "x86";
                Func<string, bool, InstallerRelease> release = (name, portable) =>
                {
                    var read = InstallerRelease.Read(info[name] as JObject, os, architecture, null, portable);
                    return read != null && Compare(read.Version, version) == 0 ? read : null;
                };
                return new UpdateOffer
                {
                    Version = version,
                    Url = Validation.Url((string)info["url"], true).AbsoluteUri,
                    Notes = (string)info["notes"],
                    Installer = release("installer", false),
                    Portable = release("portable", true)
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
