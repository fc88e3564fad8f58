using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>
    /// Counts the core's per-connection traffic lines by key (transport/outbound/result) instead
    /// of logging each one, so a busy core cannot push status and error lines out of the bounded
    /// journal. Counts are emitted as one aggregate per window.
    /// </summary>
    internal sealed class CoreTrafficDiagnostics
    {
        internal const int WindowMilliseconds = 60000;
        /// <summary>
        /// Keys beyond this many in one window are only counted together as "other".
        /// </summary>
        internal const int KeyLimit = 32;
        readonly object gate = new object();
        readonly Func<long> now;
        readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
        int other, lines;
        long started;
        JObject last;

        /// <param name="clock">Elapsed milliseconds; null uses a stopwatch.</param>
        internal CoreTrafficDiagnostics(Func<long> clock)
        {
            var watch = Stopwatch.StartNew();
            now = clock ?? (() => watch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns true when the line is not traffic and should be logged as it is. A traffic
        /// line is only counted; when it arrives after the window has run out, the finished
        /// window comes back in aggregate (otherwise null).
        /// </summary>
        internal bool Observe(string trafficKey, out JObject aggregate)
        {
            aggregate = null;
            if (trafficKey == null) return true;
            lock (gate)
            {
                var time = now();
                if (lines > 0 && time - started >= WindowMilliseconds) aggregate = Close(time);
                if (lines++ == 0) started = time;
                int count;
                if (counts.TryGetValue(trafficKey, out count)) counts[trafficKey] = count + 1;
                else if (counts.Count < KeyLimit) counts[trafficKey] = 1;
                else other++;
            }
            return false;
        }

        /// <summary>
        /// The open window and the last finished one, for a diagnostic snapshot.
        /// </summary>
        internal JObject Snapshot()
        {
            lock (gate) return new JObject { ["current"] = lines == 0 ? null : Build(now()), ["previous"] = last?.DeepClone() };
        }

        /// <summary>
        /// Ends the open window (the core stopped); null when it counted nothing.
        /// </summary>
        internal JObject Finish()
        {
            lock (gate) return lines == 0 ? null : Close(now());
        }

        JObject Close(long time)
        {
            last = Build(time);
            counts.Clear(); other = lines = 0;
            return (JObject)last.DeepClone();
        }

        JObject Build(long time)
        {
            var keys = new JObject();
            foreach (var pair in counts) keys[pair.Key] = pair.Value;
            return new JObject { ["window_ms"] = time - started, ["lines"] = lines, ["counts"] = keys, ["other"] = other };
        }
    }
}
