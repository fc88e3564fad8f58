/*
 * Tests how port ownership is judged, first from hand-built sets of owning process ids and then
 * from real sockets this process opens. OwnedBy and Foreign are checked together because a port
 * can be neither, as while the API is still starting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class PortOwnershipTests
    {
        /// <summary>
        /// In these rows, pid 7 owns the ports when it appears among the proxy TCP and API owners
        /// and UDP holds no other pid. Any other pid, or pid 0 from an unreadable owner, makes them
        /// foreign.
        /// </summary>
        [Theory]
        // proxy TCP, proxy UDP, API TCP owners as seen by core pid 7
        [InlineData(new[] { 7 }, new[] { 7 }, new[] { 7 }, true, false)]
        [InlineData(new[] { 7 }, new int[0], new[] { 7 }, true, false)]    // UDP not bound yet
        [InlineData(new[] { 7 }, new[] { 7 }, new int[0], false, false)]   // API still starting
        [InlineData(new[] { 7 }, new[] { 9 }, new[] { 7 }, false, true)]   // UDP taken by another
        [InlineData(new[] { 7, 9 }, new int[0], new[] { 7 }, false, true)] // shared listener
        [InlineData(new int[0], new int[0], new[] { 0 }, false, true)]     // owner unreadable
        public void DecidesOwnership(int[] proxyTcp, int[] proxyUdp, int[] apiTcp, bool owned, bool foreign)
        {
            var owners = new PortOwners();
            owners.ProxyTcp.UnionWith(proxyTcp); owners.ProxyUdp.UnionWith(proxyUdp); owners.ApiTcp.UnionWith(apiTcp);
            Assert.Equal(owned, owners.OwnedBy(7));
            Assert.Equal(foreign, owners.Foreign(7));
        }

        [Fact]
        public void ReadsTheListenersOfAllocatedPorts()
        {
            // Allocate yields two distinct ports: the proxy at index 0, the API at index 1.
            var ports = PortOwnership.Allocate();
            Assert.NotEqual(ports[0], ports[1]);
            int pid; using (var self = Process.GetCurrentProcess()) pid = self.Id;
            // Before anything listens, no owner may count as foreign.
            Assert.False(PortOwnership.Read(ports[0], ports[1]).Foreign(pid));
            var proxy = new TcpListener(IPAddress.Loopback, ports[0]); var api = new TcpListener(IPAddress.Loopback, ports[1]);
            proxy.Start(); api.Start();
            try
            {
                // UDP binds the same number as the TCP proxy port, since the two port spaces are
                // separate.
                using (new UdpClient(new IPEndPoint(IPAddress.Loopback, ports[0])))
                {
                    var owners = PortOwnership.Read(ports[0], ports[1]);
                    Assert.True(owners.OwnedBy(pid));
                    Assert.Equal(new[] { pid }, owners.ProxyUdp);
                }
            }
            finally { proxy.Stop(); api.Stop(); }
        }
    }
}
