using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class VersionCheckTests
    {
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
            Assert.Throws<FormatException>(() => VersionCheck.Compare("10.0", "10.x"));
        }

        sealed class Canned : ITransport
        {
            internal Func<Reply> Answer;
            public Task<Reply> Send(string url, byte[] body, int responseLimit, int timeoutSeconds, CancellationToken token) { return Task.FromResult(Answer()); }
            public Task<Reply> SendJson(string url, JObject body, int responseLimit, int timeoutSeconds, CancellationToken token, string authorization = null) { throw new NotSupportedException(); }
        }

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
            foreach (var answer in new Func<Reply>[] {
                () => Info(Product.Version), () => Info("99.0.0", 500), () => new Reply { Status = 200, Body = new byte[] { 0xff } },
                () => throw new IOException("offline") })
            {
                transport.Answer = answer;
                Assert.Null(await VersionCheck.Fetch(transport, CancellationToken.None, null));
            }
        }
    }
}
