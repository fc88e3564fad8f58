using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Quarirel
{
    /// <summary>
    /// The processes listening on the core's two loopback ports: the mixed proxy port (TCP and
    /// UDP) and the controller API port (TCP).
    /// </summary>
    internal sealed class PortOwners
    {
        internal readonly HashSet<int> ProxyTcp = new HashSet<int>();
        internal readonly HashSet<int> ProxyUdp = new HashSet<int>();
        internal readonly HashSet<int> ApiTcp = new HashSet<int>();

        /// <summary>
        /// The core has bound both TCP ports by itself. Its UDP socket on the proxy port is not
        /// required, only that no one else holds it.
        /// </summary>
        internal bool OwnedBy(int pid)
        {
            return Sole(ProxyTcp, pid) && Sole(ApiTcp, pid) && !Foreign(pid);
        }

        /// <summary>
        /// Another process (or one whose owner cannot be read) holds one of the ports.
        /// </summary>
        internal bool Foreign(int pid)
        {
            return ProxyTcp.Concat(ProxyUdp).Concat(ApiTcp).Any(owner => owner != pid);
        }

        static bool Sole(HashSet<int> owners, int pid) { return owners.Count == 1 && owners.Contains(pid); }
    }

    internal static class PortOwnership
    {
        const int AfInet = 2;
        const int TcpTableOwnerPidAll = 5;
        const int UdpTableOwnerPid = 1;
        const int TcpStateListen = 2;
        const int InsufficientBuffer = 122;
        delegate int TableReader(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

        [DllImport("iphlpapi.dll")]
        private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

        [DllImport("iphlpapi.dll")]
        private static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

        /// <summary>
        /// Two distinct free loopback ports: proxy first, then API. They are released again for
        /// the core to bind, so a process may take one meanwhile; Core then sees a bind failure or
        /// a foreign owner and allocates again.
        /// </summary>
        internal static int[] Allocate()
        {
            for (int attempt = 1; ; attempt++)
            {
                var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
                try
                {
                    foreach (var listener in listeners) listener.Start();
                    var ports = listeners.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
                    // The mixed port also takes UDP, which must be free as well.
                    using (new UdpClient(new IPEndPoint(IPAddress.Loopback, ports[0]))) return ports;
                }
                catch (SocketException) when (attempt < 8) { }
                finally { foreach (var listener in listeners) listener.Stop(); }
            }
        }

        /// <summary>
        /// Reads the IPv4 TCP listeners and UDP sockets bound to either port on 127.0.0.1 or on
        /// all addresses (which also block a loopback bind).
        /// </summary>
        internal static PortOwners Read(int proxyPort, int apiPort)
        {
            var owners = new PortOwners();
            // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote
            // port, pid.
            Collect(GetExtendedTcpTable, TcpTableOwnerPidAll, 24, row =>
            {
                if (Marshal.ReadInt32(row) != TcpStateListen || !Local(row, 4)) return;
                var port = Port(row, 8);
                var pid = Marshal.ReadInt32(row, 20);
                if (port == proxyPort) owners.ProxyTcp.Add(pid);
                if (port == apiPort) owners.ApiTcp.Add(pid);
            });
            // MIB_UDPROW_OWNER_PID: local address, local port, pid.
            Collect(GetExtendedUdpTable, UdpTableOwnerPid, 12, row =>
            {
                if (Local(row, 0) && Port(row, 4) == proxyPort) owners.ProxyUdp.Add(Marshal.ReadInt32(row, 8));
            });
            return owners;
        }

        static bool Local(IntPtr row, int offset)
        {
            // The address is in network byte order, which is also IPAddress's layout.
            var address = new IPAddress((uint)Marshal.ReadInt32(row, offset));
            return address.Equals(IPAddress.Loopback) || address.Equals(IPAddress.Any);
        }

        /// <summary>
        /// The port sits in the low two bytes, in network byte order.
        /// </summary>
        static int Port(IntPtr row, int offset)
        {
            return (Marshal.ReadByte(row, offset) << 8) | Marshal.ReadByte(row, offset + 1);
        }

        static void Collect(TableReader read, int tableClass, int rowSize, Action<IntPtr> visit)
        {
            int size = 0;
            // The first call only asks for the size; the table can grow before the next call, so
            // a too-small buffer is retried a few times.
            for (int attempt = 0; ; attempt++)
            {
                IntPtr table = size == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(size);
                try
                {
                    int result = read(table, ref size, false, AfInet, tableClass, 0);
                    if (result == InsufficientBuffer && attempt < 5) continue;
                    if (result != 0) throw new Win32Exception(result);
                    if (table == IntPtr.Zero || size < 4) return;
                    int count = Marshal.ReadInt32(table);
                    // The walk stops at the end of the buffer even if the count says more rows.
                    for (int i = 0; i < count && 4L + (i + 1L) * rowSize <= size; i++)
                        visit(IntPtr.Add(table, 4 + i * rowSize));
                    return;
                }
                finally { if (table != IntPtr.Zero) Marshal.FreeHGlobal(table); }
            }
        }
    }

    internal static class ProcessJob
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);

        /// <summary>
        /// Puts the started core into its own job, so it ends with the job. Returns null when the
        /// core already runs in a job inherited from the client's launcher (Core then never keeps
        /// it paused in the background) or when no job could be made.
        /// </summary>
        internal static v2rayN.Job Attach(Process process, EncryptedLog log)
        {
            try
            {
                bool inherited;
                // Off Windows there are no job objects to inherit.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                    IsProcessInJob(process.Handle, IntPtr.Zero, out inherited) && inherited)
                {
                    log?.Write("core-job", "inherited-job pid=" + process.Id);
                    return null;
                }
                var job = new v2rayN.Job();
                if (job.AddProcess(process)) return job;
                job.Dispose();
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException) { log?.Write("core-job", e.ToString()); }
            log?.Write("core-job", "job-unavailable");
            return null;
        }
    }
}
