/*
 * Tests CoreTrafficDiagnostics with a clock that the test controls. Lines are counted per key
 * within a time window. A window closes when a later line arrives at or past WindowMilliseconds.
 * Distinct keys beyond KeyLimit share one "other" count.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class CoreTrafficDiagnosticsTests
    {
        [Fact]
        public void CountsTrafficPerWindowAndLogsOtherLines()
        {
            // The clock reads this local, so setting it moves time without waiting.
            long time = 0;
            var traffic = new CoreTrafficDiagnostics(() => time);
            JObject aggregate;
            // A null line returns true and yields no aggregate, while the keyed lines here return
            // false.
            Assert.True(traffic.Observe(null, out aggregate));
            Assert.Null(aggregate);
            Assert.False(traffic.Observe("TCP/代理/已连接", out aggregate));
            Assert.False(traffic.Observe("TCP/代理/已连接", out aggregate));
            Assert.False(traffic.Observe("UDP/直连/连接超时", out aggregate));
            Assert.Null(aggregate);
            // Exactly one window length later, the next Observe returns the first window's three
            // lines, and its own line opens the next window.
            time = CoreTrafficDiagnostics.WindowMilliseconds;
            Assert.False(traffic.Observe("TCP/直连/已连接", out aggregate));
            Assert.Equal(3, (int)aggregate["lines"]);
            Assert.Equal(2, (int)aggregate["counts"]["TCP/代理/已连接"]);
            Assert.Equal(1, (int)aggregate["counts"]["UDP/直连/连接超时"]);
            Assert.Equal(aggregate.ToString(), traffic.Snapshot()["previous"].ToString());
            // Finish flushes the open window; a second Finish has nothing left and returns null.
            var rest = traffic.Finish();
            Assert.Equal(1, (int)rest["counts"]["TCP/直连/已连接"]);
            Assert.Null(traffic.Finish());
        }

        [Fact]
        public void KeysBeyondTheLimitAreCountedTogether()
        {
            var traffic = new CoreTrafficDiagnostics(() => 0);
            JObject aggregate;
            // KeyLimit + 5 distinct keys: the first KeyLimit keep their own counts and the last
            // five go to other.
            foreach (var i in Enumerable.Range(0, CoreTrafficDiagnostics.KeyLimit + 5)) traffic.Observe("TCP/代理/" + i, out aggregate);
            // A key that is already counted still raises its own entry, to 2, not other.
            traffic.Observe("TCP/代理/0", out aggregate);
            var result = traffic.Finish();
            Assert.Equal(CoreTrafficDiagnostics.KeyLimit, ((JObject)result["counts"]).Count);
            Assert.Equal(2, (int)result["counts"]["TCP/代理/0"]);
            Assert.Equal(5, (int)result["other"]);
        }
    }
}
