/*
 * Holds the process identity and injectable runtime options for the local core, the error types
 * for startup failures, and CorePreparation, which builds and checks core configurations before
 * activation. CorePreparation verifies the core executable and wintun.dll once and keeps both
 * open. For each distinct set of node, pool, rules and custom entries, it builds one configuration
 * per connection mode, writes it to a temporary file and runs the supplied check, one build at a
 * time. Warm starts this work early, Take claims the current request and waits for its mode, and
 * Clear cancels outstanding work and, when closing, releases everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarirel {
    internal sealed class CoreProcessIdentity {
        public int Pid;
        public long Started;
    }

    internal sealed class CoreRuntimeOptions {
        /// <summary>
        /// The defaults point at the production helpers, and each delegate can be replaced to
        /// change how ports are allocated, owners read, the job attached or probes run.
        /// BeforeLaunch and CheckForwarding have no default and stay null until assigned.
        /// </summary>
        internal Func<int[]> Allocate = PortOwnership.Allocate;
        internal Func<int, int, PortOwners> Inspect = PortOwnership.Read;
        internal Func<Process, EncryptedLog, v2rayN.Job> AttachJob = ProcessJob.Attach;
        internal Action<int, int, int> BeforeLaunch;
        internal int StartupMilliseconds = 8000;
        internal int StartupTotalMilliseconds = 20000;
        internal int RequestMilliseconds = 3000;
        internal int SwitchMilliseconds = 5000;
        internal int ReconcileMilliseconds = 3000;
        internal int RollbackMilliseconds = 5000;
        internal int ReloadMilliseconds = 20000;
        internal Func<CancellationToken, Task<JObject>> CheckLoopback
            = token => LoopbackSelfCheck.Run(null, token);
        internal Func<int, string, string, int, int, CancellationToken, Action<JObject>, Task>
            ProbeStartupApi = StartupApiProbe.Confirm;
        // Returns whether port -> local proxy -> active node reaches the internet.
        internal Func<int, CancellationToken, Task<bool>> CheckForwarding;
    }

    internal sealed class PortConflict : IOException {
        internal PortConflict() : base("Local proxy/API port is owned by another process") { }
    }

    internal sealed class CoreApiConnectTimeout : ClientFailure {
        internal CoreApiConnectTimeout()
            : base(Core.LocalCoreConnectionTimeout, false, false) { }
    }

    internal sealed class LoopbackUnavailable : ClientFailure {
        internal const string UserMessage = "本机网络连接异常，代理暂时无法启动。请重试，或上传日志联系支持。";
        internal LoopbackUnavailable() : base(UserMessage, false, false) { }
    }

    internal sealed class CorePreparation {
        /// <summary>
        /// Owns the two read-only streams. FileShare.Read lets others read the files but not open
        /// them for writing while the streams are held.
        /// </summary>
        sealed class VerifiedFiles : IDisposable {
            internal FileStream Core;
            internal FileStream Driver;
            public void Dispose() {
                Core?.Dispose();
                Driver?.Dispose();
            }
        }

        /// <summary>
        /// One snapshot of preparation inputs plus its configuration task per mode. Claimed marks
        /// that a Take depends on it, which stops a later, differing Snapshot from cancelling it.
        /// </summary>
        sealed class Request {
            internal string NodeId;
            internal string[] PoolIds;
            internal string[] Custom;
            internal Node Node;
            internal Node[] Pool;
            internal RuleSet Rules;
            internal CancellationTokenSource Cancel;
            internal bool Claimed;
            internal readonly Dictionary<ConnectionMode, Task<JObject>> Tasks =
                new Dictionary<ConnectionMode, Task<JObject>>();
        }

        readonly DataStore store;
        readonly EncryptedLog log;
        readonly string executable;
        readonly Func<string, CancellationToken, Task> check;
        /// <summary>
        /// gate guards files, current, requests, closed and every Request.Tasks dictionary. serial
        /// allows one configuration build and check at a time, and lifetime is the parent of every
        /// request token.
        /// </summary>
        readonly object gate = new object();
        readonly SemaphoreSlim serial = new SemaphoreSlim(1);
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly List<Request> requests = new List<Request>();
        Task<VerifiedFiles> files;
        Request current;
        bool closed;

        internal CorePreparation(DataStore store, EncryptedLog log, string executable,
            Func<string, CancellationToken, Task> check) {
            this.store = store; this.log = log; this.executable = executable; this.check = check;
        }

        void Trace(string stage, string id, System.Diagnostics.Stopwatch watch,
            ConnectionMode? mode = null) {
            log.Write("proxy-preparation", new JObject {
                ["id"] = id,
                ["stage"] = stage,
                ["elapsed_ms"] = watch.ElapsedMilliseconds,
                ["mode"] = mode?.ToString()
            }.ToString());
        }

        Task<VerifiedFiles> Files() {
            lock (gate) {
                if (closed) throw new ObjectDisposedException("CorePreparation");
                // The verification task is created once and reused. Only a faulted or cancelled
                // task is replaced, so the next call retries after a failure.
                if (files == null || files.IsFaulted || files.IsCanceled) {
                    files = Task.Run(() => {
                        var watch = System.Diagnostics.Stopwatch.StartNew();
                        string id = Guid.NewGuid().ToString("N");
                        var verified = new VerifiedFiles();
                        Trace("file-verification-begin", id, watch);
                        try {
                            lifetime.Token.ThrowIfCancellationRequested();
                            verified.Core = new FileStream(
                                executable, FileMode.Open, FileAccess.Read, FileShare.Read);
                            verified.Driver = new FileStream(Path.Combine(
                                Path.GetDirectoryName(executable), "wintun.dll"),
                                FileMode.Open, FileAccess.Read, FileShare.Read);
                            TunHostClient.VerifyCore(executable, Path.Combine(
                                Path.GetDirectoryName(executable), "wintun.dll"));
                            lifetime.Token.ThrowIfCancellationRequested();
                            Trace("file-verification-ready", id, watch);
                            return verified;
                        } catch (Exception exception) {
                            // On failure, any streams opened so far are released and the exception
                            // is logged under the attempt id before being rethrown.
                            verified.Dispose();
                            Trace("file-verification-failed", id, watch);
                            log.Write("proxy-preparation-error", "id=" + id + "\n" + exception);
                            throw;
                        }
                    });
                }
                return files;
            }
        }

        Request Snapshot(Node node, RuleSet rules, string[] custom, IEnumerable<Node> nodes) {
            // The selected node goes first, and duplicates by Id keep the first entry, so it wins
            // over a pool entry with the same Id. When nodes is null, the pool is just that node.
            var pool = nodes == null ? new[] { node } : new[] { node }.Concat(nodes)
                .GroupBy(n => n.Id).Select(g => g.First()).ToArray();
            log.RegisterNodeAddresses(pool);
            var poolIds = pool.Select(n => n.Id).ToArray();
            lock (gate) {
                if (closed) throw new ObjectDisposedException("CorePreparation");
                // The current request is reused only when the node Id, the rules instance
                // (compared by reference), the custom entries and the pool Ids in order all match.
                // custom must not be null here.
                if (current != null && current.NodeId == node.Id
                    && ReferenceEquals(current.Rules, rules)
                    && current.Custom.SequenceEqual(custom) && current.PoolIds.SequenceEqual(poolIds)) {
                    return current;
                }
                // A replaced request is cancelled only if no Take has claimed it. Older requests
                // are dropped, and their token sources disposed, once all their tasks are done.
                if (current != null && !current.Claimed) current.Cancel.Cancel();
                foreach (var request in requests.Where(r => !ReferenceEquals(r, current)
                    && r.Tasks.Values.All(t => t.IsCompleted)).ToArray()) {
                    requests.Remove(request); request.Cancel.Dispose();
                }
                current = new Request {
                    NodeId = node.Id, Node = node, Pool = pool, PoolIds = poolIds,
                    Custom = (string[])custom.Clone(), Rules = rules,
                    Cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)
                };
                requests.Add(current);
                return current;
            }
        }

        Task<JObject> Configuration(Request request, ConnectionMode mode) {
            lock (gate) {
                Task<JObject> existing;
                // Each mode keeps one cached task per request, and a faulted or cancelled task is
                // rebuilt on the next call.
                if (!request.Tasks.TryGetValue(mode, out existing) || existing.IsFaulted || existing.IsCanceled) {
                    existing = Task.Run(async () => {
                    var token = request.Cancel.Token;
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    string id = Guid.NewGuid().ToString("N");
                    await Files().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // The wait happens before the try, so the finally releases only a slot that
                    // was actually taken.
                    await serial.WaitAsync(token).ConfigureAwait(false);
                    string file = store.PathFor("prepare-" + id + ".json");
                    try {
                        Trace("configuration-build", id, watch, mode);
                        var config = CoreConfig.BuildPool(request.Node, mode, request.Rules,
                            request.Custom, 49151, request.Pool, 49152, "preparation-only");
                        token.ThrowIfCancellationRequested();
                        // The file is unique to this attempt and is deleted in the finally whether
                        // or not the check passes. The semaphore is released even if the deletion
                        // throws.
                        store.Write(Path.GetFileName(file), Validation.Utf8.GetBytes(config.ToString()));
                        Trace("configuration-check", id, watch, mode);
                        await check(file, token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        Trace("configuration-ready", id, watch, mode);
                        return config;
                    } catch (OperationCanceledException) {
                        Trace("configuration-cancelled", id, watch, mode);
                        throw;
                    } catch (Exception exception) {
                        Trace("configuration-failed", id, watch, mode);
                        log.Write("proxy-preparation-error", "id=" + id + "\n" + exception);
                        throw;
                    } finally {
                        try { store.Delete(Path.GetFileName(file)); } finally { serial.Release(); }
                    }
                    });
                    // Prepared-configuration failures are awaited only on paths where
                    // the caller still needs the outcome. Keep an unobserved failure
                    // from poisoning process finalization after those paths complete.
                    existing.ContinueWith(t => { var exception = t.Exception; },
                        TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously);
                    request.Tasks[mode] = existing;
                }
                return existing;
            }
        }

        internal Task Warm(Node node, RuleSet rules, string[] custom, IEnumerable<Node> nodes) {
            lock (gate) {
                if (node == null) return Files();
                var request = Snapshot(node, rules, custom, nodes);
                // Both modes are prepared without claiming the request, so a later Snapshot with
                // different inputs may cancel this work.
                return Task.WhenAll(Configuration(request, ConnectionMode.Automatic),
                    Configuration(request, ConnectionMode.Global));
            }
        }

        internal async Task<JObject> Take(Node node, ConnectionMode mode, RuleSet rules,
            string[] custom, IEnumerable<Node> nodes, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            Task<JObject> task;
            lock (gate) {
                var request = Snapshot(node, rules, custom, nodes);
                // Claiming under the same lock as Snapshot means no concurrent Snapshot can cancel
                // the request between its lookup and the claim.
                request.Claimed = true;
                task = Configuration(request, mode);
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            string id = Guid.NewGuid().ToString("N");
            Trace(task.Status == TaskStatus.RanToCompletion
                ? "activation-cache-hit" : "activation-await-preparation", id, watch, mode);
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelled.TrySetResult(true))) {
                // The caller's token only abandons this wait, and the shared preparation task
                // keeps running for other callers.
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task) {
                    throw new OperationCanceledException(token);
                }
                var configuration = await task.ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                Trace("activation-preparation-completed", id, watch, mode);
                return configuration;
            }
        }

        internal async Task Clear(bool closing = false) {
            Task<VerifiedFiles> verification;
            Request[] old;
            lock (gate) {
                // Once closed, later calls return at once, while Files and Snapshot throw
                // ObjectDisposedException.
                if (closed) return;
                // Cancelling lifetime also cancels file verification and every request's linked
                // token.
                if (closing) { closed = true; lifetime.Cancel(); }
                current = null;
                old = requests.ToArray(); requests.Clear();
                verification = files;
                // Claimed requests are cancelled as well, so an unfinished configuration that a
                // Take awaits can end cancelled.
                foreach (var request in old) request.Cancel.Cancel();
            }
            foreach (var request in old) {
                // Failures and cancellations are ignored here, since only completion matters
                // before each token source is disposed.
                try { await Task.WhenAll(request.Tasks.Values).ConfigureAwait(false); }
                catch { }
                request.Cancel.Dispose();
            }
            // A plain Clear keeps the verified files cached. Only closing waits for verification,
            // disposes its streams, and then disposes the semaphore and the lifetime source.
            if (closing) {
                if (verification != null) {
                    try { (await verification.ConfigureAwait(false)).Dispose(); }
                    catch { }
                }
                serial.Dispose(); lifetime.Dispose();
            }
        }
    }
}
