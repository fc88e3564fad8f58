/*
 * Tests version comparison and the update check. VersionCheck.Fetch is driven first by a stub
 * transport that returns canned replies or throws, then over HTTPS against the shared release
 * panels. Fetch must offer only a newer version and give null instead of throwing on any failure.
 * A bad package signature must drop the portable release while keeping the version offer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    /// <summary>
    /// The collection starts both release panels once and shares them across these tests.
    /// </summary>
    [Collection("ReleasePanel")]
    public class VersionCheckTests
    {
        readonly ReleasePanelFixture panel;
        public VersionCheckTests(ReleasePanelFixture panel) { this.panel = panel; }

        /// <summary>
        /// Missing trailing parts count as zero, parts compare as numbers (10 beats 9), null sorts
        /// below any version, and two nulls are equal.
        /// </summary>
        [Theory]
        [InlineData("3.2.0", "3.2.0.0", 0)]
        [InlineData("3.10.0", "3.9.9", 1)]
        [InlineData("3.2", "3.2.1", -1)]
        [InlineData(null, "0.0.1", -1)]
        [InlineData("1.0.0", null, 1)]
        [InlineData(null, null, 0)]
        public void ComparesDottedVersions(string a, string b, int expected)
        {
            Assert.Equal(expected, VersionCheck.Compare(a, b));
        }

        [Fact]
        public void RejectsNonNumericParts()
        {
            // A non-numeric part throws rather than comparing.
            Assert.Throws<FormatException>(() => VersionCheck.Compare("10.0", "10.x"));
        }

        /// <summary>
        /// Send returns whatever Answer yields, including throwing it; SendJson is never expected
        /// here.
        /// </summary>
        sealed class Canned : ITransport
        {
            internal Func<Reply> Answer;
            public Task<Reply> Send(string url, byte[] body, int responseLimit, int timeoutSeconds, CancellationToken token) { return Task.FromResult(Answer()); }
            public Task<Reply> SendJson(string url, JObject body, int responseLimit, int timeoutSeconds, CancellationToken token, string authorization = null) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The body has no portable section, so offers built from it carry no Portable release.
        /// </summary>
        static Reply Info(string version, int status = 200)
        {
            var body = new JObject { ["version"] = version, ["url"] = "https://localhost:8443/download", ["notes"] = "n" };
            return new Reply { Status = status, Body = Validation.Utf8.GetBytes(body.ToString()) };
        }

        [Fact]
        public async Task OffersOnlyANewerVersionAndNeverThrows()
        {
            var transport = new Canned { Answer = () => Info("99.0.0") };
            var offer = await VersionCheck.Fetch(transport, CancellationToken.None, "https://localhost:8443/v.json");
            Assert.Equal("99.0.0", offer.Version);
            Assert.Equal("https://localhost:8443/download", offer.Url);
            Assert.Null(offer.Portable);
            // An equal version, HTTP 500, a body of invalid UTF-8 and a transport exception must
            // each give null, never an exception.
            foreach (var answer in new Func<Reply>[] {
                () => Info(Product.Version), () => Info("99.0.0", 500), () => new Reply { Status = 200, Body = new byte[] { 0xff } },
                () => throw new IOException("offline") })
            {
                transport.Answer = answer;
                // A null URL is harmless here because the stub ignores it.
                Assert.Null(await VersionCheck.Fetch(transport, CancellationToken.None, null));
            }
        }

        [Fact]
        public async Task FetchesTheSignedReleaseFromThePanel()
        {
            var transport = new HttpTransport(); var url = panel.Newer + "/windows-client-info.json";
            var offer = await VersionCheck.Fetch(transport, CancellationToken.None, url);
            Assert.Equal(new[] { "99.0.0", panel.Newer + "/download", "99.0.0" }, new[] { offer.Version, offer.Url, offer.Portable.Version });
            Assert.True(offer.Portable.Portable);
            Assert.Null(offer.Installer);
            Assert.Null(await VersionCheck.Fetch(transport, CancellationToken.None, panel.Same + "/windows-client-info.json"));
            // The same info with one bit of the signature changed still offers the version, but no release.
            var info = Validation.Json((await transport.Send(url, null, 1 << 20, 25, CancellationToken.None)).Body);
            // Flipping the low bit of the first byte breaks the signature.
            var signature = Convert.FromBase64String((string)info["portable"]["signature"]); signature[0] ^= 1;
            info["portable"]["signature"] = Convert.ToBase64String(signature);
            // The signature check fails, so Portable is dropped while the version is still
            // offered.
            var tampered = await VersionCheck.Fetch(new Canned { Answer = () => new Reply { Status = 200, Body = Validation.Utf8.GetBytes(info.ToString()) } }, CancellationToken.None, null);
            Assert.Equal("99.0.0", tampered.Version);
            Assert.Null(tampered.Portable);
        }
    }
}
