/*
 * Builds a compact JSON description of a node for logs and defines the exception raised when a
 * line switch fails.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Quarirel {
    internal static class ProxyTrace {
        internal static JObject Node(Node node) {
            if (node == null) return null;
            // Control characters are removed from the name, which is cut to 128 characters; a null
            // name becomes empty.
            return new JObject {
                ["id"] = node.Id,
                ["name"] = new string((node.Name ?? "")
                    .Where(c => !char.IsControl(c)).Take(128).ToArray()),
                ["protocol"] = (string)node.Proxy["type"]
            };
        }
    }

    public sealed class FastSwitchFailure : Exception {
        public bool OriginalUsable { get; private set; }
        internal bool ConfigurationUnconfirmed { get; set; }
        public FastSwitchFailure(bool originalUsable, Exception inner)
            : base("Line switch failed", inner) { OriginalUsable = originalUsable; }
    }
}
