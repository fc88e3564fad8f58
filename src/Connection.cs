using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quarirel
{
    /// <summary>
    /// WinINet per-connection option numbers (INTERNET_PER_CONN_*). FlagsUi is the newer flags
    /// option that also reports the "automatically detect settings" choice made in the UI.
    /// </summary>
    public enum ProxyQueryOption
    {
        Flags = 1,
        Server = 2,
        Bypass = 3,
        Pac = 4,
        FlagsUi = 10
    }

    /// <summary>
    /// A local proxy session: started for one node and mode, stopped, and checked for health.
    /// Disposing stops it for good.
    /// </summary>
    public interface IConnection : IDisposable
    {
        int Port { get; }
        bool Running { get; }
        /// <summary>
        /// Traffic is actually being forwarded (a paused standby core does not count).
        /// </summary>
        bool ProxyEnabled { get; }
        /// <summary>
        /// Undoes what a previous run of the client left behind; call once before anything else.
        /// </summary>
        void Recover();
        Task Start(Node node, ConnectionMode mode, RuleSet rules, string[] custom, CancellationToken token);
        Task Stop();
        Task<bool> Healthy();
        /// <summary>
        /// The system proxy still points at this connection.
        /// </summary>
        bool ProxyIntact();
    }

    /// <summary>
    /// A running session whose node can change without a restart, when CanSwitch says so.
    /// </summary>
    public interface IFastConnection : IConnection
    {
        bool CanSwitch(Node node, ConnectionMode mode, RuleSet rules, string[] custom);
        Task Switch(Node node, CancellationToken token);
    }

    /// <summary>
    /// A core kept running in the background with the whole node pool loaded, so connecting only
    /// activates it and disconnecting only pauses it.
    /// </summary>
    public interface IPersistentConnection : IConnection
    {
        bool Paused { get; }
        Task StartPool(Node node, ConnectionMode mode, RuleSet rules, string[] custom, IEnumerable<Node> nodes, CancellationToken token);
        Task Pause();
    }

    /// <summary>
    /// Work done ahead of a connect (a paused standby core) so the connect itself is quick.
    /// </summary>
    public interface IPreparableConnection
    {
        Task Prepare(Node node, RuleSet rules, string[] custom, IEnumerable<Node> nodes);
        Task ClearPreparation();
    }
}
