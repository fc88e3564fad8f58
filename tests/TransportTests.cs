/*
 * Tests HttpTransport against a one-shot loopback server that sends a canned raw HTTP response, or
 * never answers. They check that non-success statuses come back as replies and that oversized
 * bodies and its own timeout surface as IOException. They also check that diagnostics reached
 * through NetworkDiagnostics.Failure describe what happened.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quarirel;
using Xunit;

namespace Quarirel.Tests
{
    public class TransportTests
    {
        /// <summary>Answers one request on 127.0.0.1 with the given raw response (null: never answers).</summary>
        static string Serve(string response, TaskCompletionSource<string> request = null)
        {
            // Port 0 lets the OS pick a free port, which the returned URL reports.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                {
                    // Stopping after the first accept means the server handles exactly one
                    // connection.
                    listener.Stop();
                    var stream = client.GetStream(); var seen = new StringBuilder(); var buffer = new byte[4096];
                    while (!seen.ToString().Contains("\r\n\r\n")) seen.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer, 0, buffer.Length)));
                    request?.TrySetResult(seen.ToString());
                    // A null response holds the connection open for 5 seconds without replying,
                    // longer than the client timeouts used here.
                    if (response == null) { await Task.Delay(5000); return; }
                    var bytes = Encoding.ASCII.GetBytes(response);
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
            });
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/x";
        }

        [Fact]
        public async Task SendJsonReturnsStatusBodyAndRetryAfter()
        {
            var request = new TaskCompletionSource<string>();
            var url = Serve("HTTP/1.1 429 Too Many Requests\r\nRetry-After: 30\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}", request);
            // The arguments are a 100-byte response limit and a 10-second timeout. The bearer
            // token must appear as an Authorization header.
            var reply = await new HttpTransport().SendJson(url, new JObject { ["a"] = 1 }, 100, 10, CancellationToken.None, "tok");
            // A 429 is returned, not thrown, with Retry-After parsed to seconds.
            Assert.Equal(new object[] { 429, "{}", 30 }, new object[] { reply.Status, Encoding.UTF8.GetString(reply.Body), reply.RetryAfterSeconds });
            Assert.Equal(2, (int)reply.Diagnostics["bytes_read"]);
            Assert.Contains("Authorization: Bearer tok", await request.Task);
        }

        [Theory]
        [InlineData("Content-Length: 200\r\n")]
        [InlineData("")]
        public async Task BodyOverTheLimitIsANetworkError(string length)
        {
            // A 200-byte body overruns the 100-byte limit, both with a declared Content-Length and
            // when read until close. The error still records the 200 status.
            var url = Serve("HTTP/1.1 200 OK\r\n" + length + "Connection: close\r\n\r\n" + new string('x', 200));
            var error = await Assert.ThrowsAsync<IOException>(() => new HttpTransport().Send(url, null, 100, 10, CancellationToken.None));
            Assert.Equal(200, (int)NetworkDiagnostics.Failure(error)["transport"]["http_status"]);
        }

        [Fact]
        public async Task OwnTimeoutIsAnIOExceptionWithDiagnostics()
        {
            // The 1-second timeout expires while the server stays silent, and it must surface as
            // IOException with the phase it was stuck in.
            var error = await Assert.ThrowsAsync<IOException>(() => new HttpTransport().Send(Serve(null), null, 100, 1, CancellationToken.None));
            var transport = NetworkDiagnostics.Failure(error)["transport"];
            Assert.Equal(new object[] { true, "waiting-response-headers" }, new object[] { (bool)transport["timed_out"], (string)transport["phase"] });
        }
    }
}
