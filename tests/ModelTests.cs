/*
 * Unit tests for the data model, covering rule-file parsing and its rejection rules, subscription
 * decoding into deduplicated nodes with stable ids, and account classification from login replies.
 * They also cover sessions rebuilt from their raw login after a JSON round trip, device error
 * mapping, and an installation id that persists through a file. Everything runs in memory except
 * the device test, which writes under a throwaway temp folder.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class ModelTests
    {
        static byte[] Utf8(string text) { return Encoding.UTF8.GetBytes(text); }

        [Fact]
        public void RuleSetParsesRulesAndAddsDnsBackupToACopy()
        {
            var rules = RuleSet.Parse(Utf8("{\"revision\":\"2026.12.01\",\"hours\":12,\"proxy\":[\"google.com\"],\"direct\":[\"cn\",\"qq.com\"],\"cidrs\":[\"10.0.0.0/8\",\"fc00::/7\"]}"));
            Assert.Equal(new object[] { "2026.12.01", 12 }, new object[] { rules.Revision, rules.Hours });
            Assert.Equal(new[] { "google.com" }, rules.ProxyDomains);
            Assert.Equal(new[] { "cn", "qq.com" }, rules.DirectDomains);
            Assert.Equal(new[] { "10.0.0.0/8", "fc00::/7" }, rules.DirectCidrs);
            // WithDnsBackup must return a new RuleSet: the original keeps an empty DnsBackup while
            // the copy carries the backup list and the same domain lists.
            var withBackup = rules.WithDnsBackup(new[] { "https://9.9.9.9/dns-query" });
            Assert.Equal(new[] { "https://9.9.9.9/dns-query" }, withBackup.DnsBackup);
            Assert.Empty(rules.DnsBackup);
            Assert.Equal(rules.ProxyDomains, withBackup.ProxyDomains);
        }

        /// <summary>
        /// Each case breaks one rule: an uppercase domain, an IP literal among direct domains, a
        /// /33 prefix, zero hours, a missing cidrs key, and truncated JSON. Assert.Throws demands
        /// exactly FormatException, so JSON reader errors must surface as that type too.
        /// </summary>
        [Theory]
        [InlineData("{\"revision\":\"1\",\"hours\":12,\"proxy\":[\"Google.com\"],\"direct\":[],\"cidrs\":[]}")]
        [InlineData("{\"revision\":\"1\",\"hours\":12,\"proxy\":[],\"direct\":[\"1.2.3.4\"],\"cidrs\":[]}")]
        [InlineData("{\"revision\":\"1\",\"hours\":12,\"proxy\":[],\"direct\":[],\"cidrs\":[\"10.0.0.0/33\"]}")]
        [InlineData("{\"revision\":\"1\",\"hours\":0,\"proxy\":[],\"direct\":[],\"cidrs\":[]}")]
        [InlineData("{\"revision\":\"1\",\"hours\":12,\"proxy\":[],\"direct\":[]}")]
        [InlineData("{\"revision\":\"1\",")]
        public void RuleSetRejectsABadFileAsFormatException(string json)
        {
            Assert.Throws<FormatException>(() => RuleSet.Parse(Utf8(json)));
        }

        [Fact]
        public void SubscriptionKeepsOneNodePerLinkWithAStableId()
        {
            const string a = "anytls://secret@a.example:443#A", b = "anytls://secret@b.example:443#B";
            // The subscription is base64 of newline-separated links whose third line repeats the
            // first, so two nodes come back, and the dropped duplicate is not counted in skipped.
            var nodes = NodeParser.Subscription(Utf8(Convert.ToBase64String(Utf8(a + "\n" + b + "\n" + a))), out var skipped);
            Assert.Equal(new[] { "A", "B" }, new[] { nodes[0].Name, nodes[1].Name });
            Assert.Equal(0, skipped);
            // The id is 64 lowercase hex digits, and different links give different ids.
            Assert.Matches("^[0-9a-f]{64}$", nodes[0].Id);
            Assert.NotEqual(nodes[0].Id, nodes[1].Id);
            // Saved nodes (nodes.bin) come back with the same Id.
            Assert.Equal(nodes[0].Id, JsonConvert.DeserializeObject<Node>(JsonConvert.SerializeObject(nodes[0])).Id);
        }

        /// <summary>
        /// account_type only counts on HTTP 200: an unrecognised type and a non-200 reply both give
        /// Unknown.
        /// </summary>
        [Theory]
        [InlineData(200, "owner", LoginAccountType.Owner)]
        [InlineData(200, "sub_account", LoginAccountType.SubAccount)]
        [InlineData(200, "admin", LoginAccountType.Unknown)]
        [InlineData(403, "owner", LoginAccountType.Unknown)]
        public void ClassifyAccountReadsOnlySuccessfulReplies(int status, string type, LoginAccountType expected)
        {
            Assert.Equal(expected, Session.ClassifyAccount(status, new JObject { ["account_type"] = type }));
        }

        [Fact]
        public void SavedSessionDerivesAccountFromRawLogin()
        {
            // Only the raw login bytes, email and status are set, so Money, IsSubAccount and Login
            // after the round trip must come from RawLogin.
            var session = new Session { Email = "a@b.c", RawLogin = Utf8("{\"status\":1,\"money\":\"8.50\",\"account_type\":\"sub_account\",\"token\":\"t\"}"), LoginHttpStatus = 200 };
            var loaded = JsonConvert.DeserializeObject<Session>(JsonConvert.SerializeObject(session));
            Assert.Equal(new object[] { "8.50", true, "t" }, new object[] { loaded.Money, loaded.IsSubAccount, (string)loaded.Login["token"] });
        }

        [Theory]
        [InlineData("{\"code\":\"device_limit_exceeded\",\"reason\":\"x\"}", "device_limit_exceeded")]
        [InlineData("{\"code\":\"employee_device_mismatch\"}", "employee_device_mismatch")]
        [InlineData("{\"code\":\"invalid_credentials\"}", null)]
        [InlineData("{\"code\":7}", null)]
        public void DeviceErrorsKnowOnlyDeviceAndAccountCodes(string json, string code)
        {
            // Only device and account codes map to a failure with a non-empty message; other
            // codes, a non-string code and null input all give null.
            var failure = DeviceErrors.Parse(JObject.Parse(json));
            Assert.Equal(code, failure?.DeviceCode);
            Assert.True(code == null || !string.IsNullOrEmpty(failure.Message));
            Assert.Null(DeviceErrors.Parse(null));
        }

        [Fact]
        public async System.Threading.Tasks.Task DeviceReportCarriesTheSameProtectedIdEveryTime()
        {
            // The folder is not created here, yet the finally block deletes it, so Create must
            // have made it when storing the id.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "installation.id");
            try
            {
                // Two separate DeviRegistration instances on one path report the same id, so it
                // persists through the file rather than in memory.
                var first = (string)(await new DeviceRegistration(path).Create())["installation_id"];
                Assert.Equal(first, (string)(await new DeviceRegistration(path).Create())["installation_id"]);
                // The reported id is encrypted; decrypting gives 32 lowercase hex digits.
                Assert.Matches("^[0-9a-f]{32}$", DeviceCipher.Decrypt(first));
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }
    }
}
