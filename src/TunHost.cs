/*
 * Runs an elevated helper that answers JSON requests from one parent process over a named pipe
 * until that parent exits or the helper is told to stop. Startup returns 5 when there are not five
 * arguments, TUN is unsupported or the process is not an administrator, and returns 2 for a
 * malformed instance id or a parent whose start time does not match. A background task cancels the
 * shared token when the parent exits, which ends the connection loop. Each connection is accepted
 * only from the parent's pid and, after impersonation, only from the owner SID. Accepted requests
 * are passed to the worker, and its answer or a sanitized error is written back.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    internal static class TunHost
    {
        /// <summary>
        /// Win32 call that reports the process id of the client connected to a pipe handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);

        /// <summary>
        /// Blocks on the async body and turns any escaping exception into exit code 1, for example
        /// an unparsable SID or pid, or a parent pid that no longer exists.
        /// </summary>
        internal static int Run(string[] args)
        {
            try
            {
                return RunAsync(args).GetAwaiter().GetResult();
            }
            catch
            {
                return 1;
            }
        }

        private static async Task<int> RunAsync(string[] args)
        {
            if (args.Length != 5 || !Product.SupportsTun || !new WindowsPrincipal(
                WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return 5;
            }
            var owner = new SecurityIdentifier(args[1]);
            int pid = int.Parse(args[2]);
            long birth = long.Parse(args[3], CultureInfo.InvariantCulture);
            // The instance id must be 32 hex digits without hyphens; it names both the state
            // directory and the pipe.
            if (!Guid.TryParseExact(args[4], "N", out Guid instance)) return 2;
            string root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "QuarirelTun",
                instance.ToString("N"));
            using var cancel = new CancellationTokenSource();
            using var parent = Process.GetProcessById(pid);
            using var worker = new TunWorker(new DataStore(root), null, null);
            // Matching the start time against the ticks passed in ensures the pid still belongs to
            // the launching process and not to a reused pid.
            if (parent.StartTime.ToUniversalTime().Ticks != birth) return 2;
            _ = Task.Run(() =>
            {
                parent.WaitForExit();
                cancel.Cancel();
            });
            var security = new PipeSecurity();
            // Inherited rules are discarded, so only the three rules below apply: network logons
            // are denied, the owner may read and write, and the helper's own user has full
            // control.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            while (!cancel.IsCancellationRequested)
            {
                JObject request = null;
                try
                {
                    // Only one server instance is allowed, and the pipe is recreated and disposed
                    // on each iteration, so clients are served one at a time.
                    using var pipe = new NamedPipeServerStream("QuarirelTun." + instance.ToString("N"),
                        PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                        16384, 16384, security);
                    await pipe.WaitForConnectionAsync(cancel.Token);
                    // A client from any other process is dropped without a reply, and the loop
                    // waits for the next connection.
                    if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint connectedPid) ||
                        connectedPid != pid)
                    {
                        continue;
                    }
                    // Thirty seconds covers the read, the handling and the write; CancelAfter
                    // replaces the timer, so a start-capable request gets 45 seconds counted from
                    // that point.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    request = await TunHostClient.Read(pipe, timeout.Token);
                    string caller = null;
                    // The identity check runs after the request has been read; if the impersonated
                    // user's SID is not the owner's, no reply is sent.
                    pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                    {
                        caller = WindowsIdentity.GetCurrent().User.Value;
                    }));
                    if (caller != owner.Value) continue;
                    if (TunHostClient.MayStartCore(request))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(45));
                    }
                    JObject response;
                    try
                    {
                        response = await worker.Handle(request, pid, timeout.Token);
                        response["ok"] = true;
                    }
                    catch (Exception ex)
                    {
                        worker.Log.Write("tun-request", ex.ToString());
                        // Only ClientFailure messages reach the client; every other exception gets
                        // a fixed message, and its details go only to the log.
                        response = new JObject
                        {
                            ["ok"] = false,
                            ["error"] = ex is ClientFailure ? ex.Message : "TUN 操作失败，请查看加密日志"
                        };
                        if (ex is FastSwitchFailure failure)
                        {
                            response["switchFailed"] = true;
                            response["originalUsable"] = failure.OriginalUsable;
                        }
                    }
                    // A stop reply carries both log sets, because the helper exits right after
                    // sending it.
                    if ((string)request["action"] == "stop")
                    {
                        response["logs"] = worker.ReadLogs();
                        response["priority_logs"] = worker.ReadPriorityLogs();
                    }
                    await TunHostClient.Write(pipe, response, timeout.Token);
                    if ((string)request["action"] == "stop") break;
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    worker.Log.Write("tun-pipe", ex.ToString());
                    // request is still null if the failure came before it was read. A failed start
                    // or stop makes the worker stop and the helper exit, while other actions
                    // simply wait for the next client.
                    if ((string)request?["action"] == "start" || (string)request?["action"] == "stop")
                    {
                        await worker.Stop();
                        break;
                    }
                }
            }
            return 0;
        }
    }
}
