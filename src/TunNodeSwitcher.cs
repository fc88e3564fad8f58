/*
 * Moves the "Quarirel" selector from one node to another through an injected call delegate taking
 * method, path, body and token. The forward path confirms the previous node, sends the PUT,
 * confirms the target and clears connections and DNS, all within requestBudget milliseconds. If
 * that fails and the caller has not cancelled, the current selection is queried again; if it shows
 * the target, the switch still counts as done. Otherwise a rollback runs, and the caller receives
 * FastSwitchFailure carrying whether the restore held, or a cancellation if the restore held but
 * the caller cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    /// <summary>
    /// Changes the "Quarirel" selection through the control interface. Each change is verified by
    /// reading it back, and the previous node is restored if verification fails.
    /// </summary>
    internal sealed class TunNodeSwitcher
    {
        /// <summary>
        /// Receives an HTTP-style method, a path relative to the control interface, an optional
        /// JSON body and a token, and returns the parsed JSON reply.
        /// </summary>
        private readonly Func<string, string, JObject, CancellationToken, Task<JObject>> call;
        private readonly Action<string> trace;
        /// <summary>
        /// Milliseconds allowed for the whole forward attempt, linked to the caller's token.
        /// </summary>
        private readonly int requestBudget;
        /// <summary>
        /// Milliseconds for each of the re-query and rollback phases, each on its own timer that is
        /// not linked to the caller's token.
        /// </summary>
        private readonly int reconcileBudget;
        private readonly Action<string, Exception> failureTrace;

        internal TunNodeSwitcher(Func<string, string, JObject, CancellationToken, Task<JObject>> call,
            Action<string> trace, int requestBudget = 5000, int reconcileBudget = 3000,
            Action<string, Exception> failureTrace = null)
        {
            this.call = call;
            this.trace = trace;
            this.requestBudget = requestBudget;
            this.reconcileBudget = reconcileBudget;
            this.failureTrace = failureTrace;
        }

        /// <summary>
        /// Throws on a mismatch, which is what routes Switch into re-querying or rollback.
        /// </summary>
        private async Task Confirm(string name, CancellationToken token)
        {
            var current = await call("GET", "proxies/Quarirel", null, token);
            if ((string)current["now"] != name) throw new InvalidOperationException("TUN selection mismatch");
        }

        /// <summary>
        /// Closes open connections and flushes cached DNS so traffic follows the new selection.
        /// </summary>
        private async Task Clean(CancellationToken token)
        {
            await call("DELETE", "connections", null, token);
            await call("POST", "cache/dns/flush", null, token);
        }

        internal async Task Switch(string previous, string target, CancellationToken token)
        {
            // Set before the PUT, so a PUT that reached the server but then timed out still
            // triggers a rollback PUT.
            var requested = false;
            try
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    deadline.CancelAfter(requestBudget);
                    // If the selector already shows the target, this check throws, the later
                    // re-query finds the target and the switch returns as done.
                    await Confirm(previous, deadline.Token);
                    trace("select-request");
                    requested = true;
                    await call("PUT", "proxies/Quarirel", new JObject { ["name"] = target }, deadline.Token);
                    await Confirm(target, deadline.Token);
                    trace("selection-confirmed");
                    await Clean(deadline.Token);
                    // Treats an expired deadline as a failure even when every call in the sequence
                    // returned.
                    deadline.Token.ThrowIfCancellationRequested();
                    trace("completed");
                }
            }
            catch (Exception failure)
            {
                failureTrace?.Invoke("request-failed", failure);
                // After caller cancellation the re-query is skipped and the code goes straight to
                // rollback.
                if (!token.IsCancellationRequested)
                {
                    try
                    {
                        trace("timeout-query");
                        using (var deadline = new CancellationTokenSource(reconcileBudget))
                        {
                            await Confirm(target, deadline.Token);
                            await Clean(deadline.Token);
                        }
                        trace("completed-after-query");
                        return;
                    }
                    catch (Exception cleanupFailure)
                    {
                        failureTrace?.Invoke("confirmation-failed", cleanupFailure);
                    }
                }
                bool restored = false;
                try
                {
                    trace("rollback-request");
                    using (var deadline = new CancellationTokenSource(reconcileBudget))
                    {
                        // A switch that failed before asking for the change puts nothing back; it
                        // only checks that the previous node is still selected.
                        if (requested) await call("PUT", "proxies/Quarirel", new JObject { ["name"] = previous }, deadline.Token);
                        await Confirm(previous, deadline.Token);
                        await Clean(deadline.Token);
                        restored = true;
                        trace("rollback-confirmed");
                    }
                }
                catch (Exception rollbackFailure)
                {
                    failureTrace?.Invoke("rollback-failed-detail", rollbackFailure);
                    trace("rollback-failed");
                }
                // The cancellation is reported only when the previous node was restored; an
                // unrestored state is always reported as FastSwitchFailure with restored false.
                if (restored && token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                throw new FastSwitchFailure(restored, failure);
            }
        }
    }
}
