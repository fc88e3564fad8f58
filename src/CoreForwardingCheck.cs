/*
 * Checks whether traffic through the local HTTP proxy on a given port reaches the internet by
 * fetching two fixed HTTPS targets in parallel. Probe starts one Request per target under a shared
 * 2.5 s deadline and collects results in completion order. It stops the remaining request as soon
 * as one succeeds. Request turns network errors and cancellation into a small JSON record instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Quarirel {
    internal static class CoreForwardingCheck {
        static readonly string[] Targets = {
            "https://www.gstatic.com/generate_204",
            "https://www.cloudflare.com/cdn-cgi/trace"
        };

        internal static Task<bool> Probe(int port, CancellationToken token) {
            return Probe(port, token, null);
        }

        // A configured node can be reachable at the TCP level yet fail for both
        // representative internet destinations. One successful response from
        // either builtin target is sufficient.
        internal static async Task<bool> Probe(int port, CancellationToken token,
            Action<JObject> report) {
            // Redirects are not followed, so a redirect counts as http-error. The client timeout
            // is infinite, so only the linked token ends a request.
            using (var client = new HttpClient(new HttpClientHandler {
                Proxy = new WebProxy("http://127.0.0.1:" + port, false),
                UseProxy = true, AllowAutoRedirect = false, UseCookies = false
            }) { Timeout = Timeout.InfiniteTimeSpan }) using (var attempt =
                CancellationTokenSource.CreateLinkedTokenSource(token)) {
                attempt.CancelAfter(2500);
                var requests = Targets.Select(
                    (target, index) => Request(client, target, index + 1, attempt.Token)).ToList();
                var results = new JArray();
                bool success = false;
                while (requests.Count > 0) {
                    var request = await Task.WhenAny(requests).ConfigureAwait(false);
                    requests.Remove(request);
                    JObject result = await request.ConfigureAwait(false);
                    results.Add(result);
                    if ((string)result["result"] == "success") {
                        success = true;
                        // Cancelling the shared source makes the other request finish with result
                        // cancelled.
                        attempt.Cancel();
                    }
                }
                // Cancellation by the caller surfaces as an exception before any report is made.
                token.ThrowIfCancellationRequested();
                // With no success and the caller's token still live, a cancelled request can only
                // have been stopped by the 2.5 s timer, so it is relabelled probe-timeout. After a
                // success it stays cancelled.
                if (!success) {
                    foreach (var result in results.Where(r => (string)r["result"] == "cancelled")) {
                        result["result"] = "probe-timeout";
                    }
                }
                report?.Invoke(new JObject { ["success"] = success, ["targets"] = results });
                return success;
            }
        }

        static async Task<JObject> Request(HttpClient client, string target, int index,
            CancellationToken token) {
            var watch = Stopwatch.StartNew();
            var result = new JObject { ["target_index"] = index };
            try {
                // Completion at the headers skips reading the body. A 204 counts as success
                // because any 2xx status does.
                using (var response = await client.GetAsync(target, HttpCompletionOption.ResponseHeadersRead,
                    token).ConfigureAwait(false)) {
                    result["http_status"] = (int)response.StatusCode;
                    result["result"] = response.IsSuccessStatusCode ? "success" : "http-error";
                }
            } catch (HttpRequestException exception) {
                result["result"] = "network-error";
                result["error"] = NetworkDiagnostics.Failure(exception);
            } catch (OperationCanceledException) {
                result["result"] = "cancelled";
            }
            result["elapsed_ms"] = watch.ElapsedMilliseconds;
            return result;
        }
    }
}
