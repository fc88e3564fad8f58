/*
 * Checks L.Error under a chosen UI culture. English translates messages with their numbers kept in
 * place and leaves a message it has no entry for unchanged. Chinese returns messages as given.
 */
using System.Globalization;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class LocalizationTests
    {
        [Theory]
        [InlineData("en-US", "订阅请求失败（HTTP 503）", "Subscription request failed (HTTP 503)")]
        [InlineData("en-US", "第 3 行：域名规则格式无效", "Line 3: Invalid domain rule")]
        [InlineData("en-US", "设备已被管理员停用", "设备已被管理员停用")]
        [InlineData("zh-CN", "订阅请求失败（HTTP 503）", "订阅请求失败（HTTP 503）")]
        public void ErrorTranslatesVariablePartsAndKeepsServerReasons(string culture, string message, string shown)
        {
            // Restored in finally, so later tests run under their own culture.
            var previous = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            try { Assert.Equal(shown, L.Error(message)); }
            finally { CultureInfo.CurrentUICulture = previous; }
        }
    }
}
