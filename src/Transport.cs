using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quarirel
{
    public sealed class Reply
    {
        public int Status { get; set; }
        public byte[] Body { get; set; }
        /// <summary>The request's NetworkDiagnostics snapshot, for the callers' logs.</summary>
        public JObject Diagnostics { get; set; }
        /// <summary>Retry-After in whole seconds (a date counts from now), null when absent.</summary>
        public int? RetryAfterSeconds { get; set; }
    }

    public interface ITransport
    {
        /// <summary>A null body is a GET, any other a POST of those bytes.</summary>
        Task<Reply> Send(string url, byte[] body, int responseLimit, int timeoutSeconds, CancellationToken token);
        /// <summary>POSTs the JSON; authorization, when given, is sent as a Bearer token.</summary>
        Task<Reply> SendJson(string url, JObject body, int responseLimit, int timeoutSeconds, CancellationToken token, string authorization = null);
    }

    /// <summary>
    /// Every HTTP status comes back as a Reply. The system proxy is never used, since the client
    /// itself may be that proxy. A timeout, an over-long body or a network fault is an
    /// IOException (or the HttpClient exception) whose Data["Quarirel.Network"] holds the
    /// NetworkDiagnostics snapshot as JSON text; only the caller's own token gives
    /// OperationCanceledException.
    /// </summary>
    public sealed class HttpTransport : ITransport
    {
        readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        public HttpTransport()
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Quarirel/" + Product.Version);
        }

        public Task<Reply> Send(string url, byte[] body, int responseLimit, int timeoutSeconds, CancellationToken token)
        {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (body != null) request.Content = new ByteArrayContent(body);
            return Exchange(request, responseLimit, timeoutSeconds, token);
        }

        public Task<Reply> SendJson(string url, JObject body, int responseLimit, int timeoutSeconds, CancellationToken token, string authorization = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body.ToString(Formatting.None), Validation.Utf8, "application/json")
            };
            if (authorization != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
            return Exchange(request, responseLimit, timeoutSeconds, token);
        }

        async Task<Reply> Exchange(HttpRequestMessage request, int responseLimit, int timeoutSeconds, CancellationToken token)
        {
            var diagnostics = new NetworkDiagnostics();
            using (request)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                try
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        diagnostics.Headers((int)response.StatusCode);
                        if (response.Content.Headers.ContentLength > responseLimit) throw new IOException("Response exceeds " + responseLimit + " bytes");
                        var body = new MemoryStream();
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        // The framework's response stream ignores the token, so it is closed instead.
                        using (timeout.Token.Register(source.Dispose))
                        {
                            var buffer = new byte[16384];
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                diagnostics.BytesRead += read;
                                // Checked as it arrives, so a body without a length cannot grow past the limit.
                                if (diagnostics.BytesRead > responseLimit) throw new IOException("Response exceeds " + responseLimit + " bytes");
                                body.Write(buffer, 0, read);
                            }
                        }
                        timeout.Token.ThrowIfCancellationRequested();
                        diagnostics.Phase = "complete";
                        return new Reply
                        {
                            Status = (int)response.StatusCode, Body = body.ToArray(),
                            Diagnostics = diagnostics.Snapshot(false, false), RetryAfterSeconds = RetryAfter(response.Headers.RetryAfter)
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Whatever the stream threw after a token closed it, the cause is that token.
                    var cancelled = token.IsCancellationRequested;
                    var timedOut = !cancelled && timeout.IsCancellationRequested;
                    var failure = cancelled ? ex as OperationCanceledException ?? new OperationCanceledException("Request cancelled", ex, token)
                        : timedOut ? new IOException("Request timed out after " + timeoutSeconds + " seconds", ex) : ex;
                    failure.Data["Quarirel.Network"] = diagnostics.Snapshot(timedOut, cancelled).ToString(Formatting.None);
                    if (failure == ex) throw;
                    throw failure;
                }
            }
        }

        static int? RetryAfter(RetryConditionHeaderValue value)
        {
            if (value == null) return null;
            var wait = value.Delta ?? (value.Date.HasValue ? value.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero);
            // Capped at a day so a hostile value cannot overflow the caller's date arithmetic.
            return (int)Math.Ceiling(Math.Max(0, Math.Min(wait.TotalSeconds, 86400)));
        }
    }
}
