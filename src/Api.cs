/*
 * Logs a user in by trying each configured origin up to twice, builds a Session from the first
 * accepted reply, and later fetches and parses a subscription of proxy nodes from a link decrypted
 * out of that session's login data. Nodes depends on Login having succeeded, because it reads the
 * session's "Enlink" value. Each step writes JSON trace records to the encrypted log when one was
 * given. The origin most recently tried is remembered so that CreateLogUpload can send uploads to
 * the same server, and every upload it creates shares one retry-after table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Quarirel;

public sealed class Api {
    private readonly ITransport transport;
    private readonly EncryptedLog log;
    /// <summary>
    /// Defaults to Crypto.DecryptEnlink and is used only by Nodes to turn the session's Enlink
    /// value into the subscription URL.
    /// </summary>
    private readonly Func<string, string>? decrypt;
    private readonly Func<Task<JObject>> device;
    /// <summary>
    /// Set before each send, even one that later fails, so CreateLogUpload can still target the
    /// origin last tried when there is no session.
    /// </summary>
    private string? lastAttemptedLoginOrigin;
    internal string? DeviceSuffix { get; private set; }

    /// <summary>
    /// Set only once the transport has returned a reply, so unlike lastAttemptedLoginOrigin it
    /// never names an origin that failed at the network level.
    /// </summary>
    internal string? LastLoginOrigin { get; private set; }

    /// <summary>
    /// Chooses the origin in the order session origin, last attempted origin, fallback; the token
    /// is passed only when the login's "token" is a JSON string and is null otherwise, including
    /// when session is null.
    /// </summary>
    internal ClientLogUpload CreateLogUpload(DataStore store, Session? session, string fallback) {
        string origin = session?.Origin ?? lastAttemptedLoginOrigin ?? fallback;
        JToken? tokenValue = session?.Login["token"];
        string? token = tokenValue?.Type == JTokenType.String ? (string)tokenValue : null;
        return new ClientLogUpload(transport, store, origin, token, this.logRetryAfter);
    }
    /// <summary>
    /// One table shared by every upload created here, so retry-after times recorded by one upload
    /// hold for later ones.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> logRetryAfter = new();

    public Api(ITransport transport, EncryptedLog? log,
               Func<string, string>? decrypt = null,
               Func<Task<JObject>>? device = null) {
        this.transport = transport;
        // The null-forgiving operator only silences the compiler; log may still be null, which is
        // why every write uses log?.
        this.log = log!;
        this.decrypt = decrypt ?? (value => Crypto.DecryptEnlink(value));
        this.device = device ?? new DeviceRegistration().Create;
    }

    public async Task<Session> Login(
        DomainConfig config,
        string email,
        string password,
        CancellationToken token,
        bool signedIn = false,
        string? operationId = null
    ) {
        email = email.Trim().ToLowerInvariant();
        token.ThrowIfCancellationRequested();
        string loginId = Guid.NewGuid().ToString("N");
        Stopwatch loginElapsed = Stopwatch.StartNew();
        log?.Write("login-begin", new JObject {
            ["login_id"] = loginId,
            ["operation_id"] = operationId,
            ["origin_count"] = config.Origins.Length,
            ["attempts_per_origin"] = 2,
            ["timeout_seconds"] = 10,
            ["signed_in"] = signedIn,
            ["app_version"] = Product.Version,
            ["uses_system_proxy"] = false
        }.ToString());
        // The device report is produced once and reused in the payload for every attempt on every
        // origin.
        JObject deviceReport = await this.device().ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        log?.Write("login-device-ready", new JObject {
            ["login_id"] = loginId,
            ["elapsed_ms"] = loginElapsed.ElapsedMilliseconds
        }.ToString());
        // Any failure here, such as a missing report, a failed decryption or an id shorter than
        // four characters, leaves DeviceSuffix null instead of stopping the login.
        try {
            string installationId = DeviceCipher.Decrypt(
                (string?)deviceReport?["installation_id"]);
            DeviceSuffix = installationId.Substring(
                installationId.Length - 4);
        } catch {
            DeviceSuffix = null;
        }
        JObject payload = new JObject {
            ["email"] = email,
            ["passwd"] = password,
            ["device"] = deviceReport
        };
        // Holds only a 5xx failure, so that when every attempt is used up the server's own message
        // is thrown in place of the generic one.
        ClientFailure? lastFailure = null;
        int loginSequence = 0;
        foreach (string origin in config.Origins) {
            // Two attempts per origin: with three origins there are at most six requests, and
            // loginSequence numbers them 1 to 6 across all origins.
            for (int attempt = 0; attempt < 2; attempt++) {
                token.ThrowIfCancellationRequested();
                Stopwatch attemptElapsed = Stopwatch.StartNew();
                JObject attemptTrace = new JObject {
                    ["login_id"] = loginId,
                    ["operation_id"] = operationId,
                    ["origin"] = NetworkDiagnostics.Origin(origin),
                    ["path"] = "/api/v2/login",
                    ["attempt"] = attempt + 1,
                    ["sequence"] = ++loginSequence,
                    ["timeout_seconds"] = 10,
                    ["stage"] = "begin"
                };
                log?.Write("login-request", attemptTrace.ToString());
                try {
                    lastAttemptedLoginOrigin = origin;
                    // The 10 matches the timeout_seconds value written to the trace.
                    Reply loginReply = await transport.SendJson(
                        $"{origin}/api/v2/login", payload, 8388608, 10,
                        token).ConfigureAwait(false);
                    LastLoginOrigin = origin;
                    JObject? parsedReply = null;
                    // A body that fails to parse leaves parsedReply null, so the status checks
                    // below still run on the HTTP status alone.
                    try { parsedReply = Validation.Json(loginReply.Body); }
                    catch (Exception ex) when (ex is FormatException
                            || ex is JsonException
                            || ex is DecoderFallbackException) { }
                    log?.Write("login-response", new JObject {
                        ["login_id"] = loginId,
                        ["sequence"] = loginSequence,
                        ["origin"] = NetworkDiagnostics.Origin(origin),
                        ["attempt"] = attempt + 1,
                        ["elapsed_ms"] = attemptElapsed.ElapsedMilliseconds,
                        ["transport"] = loginReply.Diagnostics,
                        ["response_bytes"] = loginReply.Body?.Length,
                        ["http_status"] = loginReply.Status,
                        ["code"] = parsedReply?["code"]?.Type == JTokenType.String
                            && Regex.IsMatch((string)parsedReply["code"]!, @"\A[a-z_]{1,80}\z")
                            ? (string)parsedReply["code"]
                            : null,
                        ["json_parsed"] = parsedReply != null,
                        ["account_type"] = Session.ClassifyAccount(
                            loginReply.Status, parsedReply).ToString()
                    }.ToString());
                    attemptTrace["http_status"] = loginReply.Status;
                    attemptTrace["result"] = "response";
                    string fail = "登录请求失败（HTTP " + loginReply.Status + "）";
                    ClientFailure? reject = DeviceErrors.Parse(parsedReply);
                    // Runs before the DeviceErrors check, so when signedIn is true a 403 with
                    // device_limit_exceeded throws a failure flagged RevokeSavedAccount instead of
                    // the plain device rejection.
                    if (signedIn && RejectsSavedAccount(
                            loginReply.Status, parsedReply)) {
                        attemptTrace["decision"] = "clear-account";
                        ClientFailure saved = LoginFailure(
                            parsedReply, reject?.Message ?? fail);
                        saved.RevokeSavedAccount = true;
                        throw saved;
                    }
                    if (reject != null) throw reject;
                    // A 429 ends the whole login at once with no further attempt or origin, and
                    // rateLimited=true keeps it from ever being flagged as invalid credentials.
                    if (loginReply.Status == 429) {
                        throw LoginFailure(parsedReply,
                            ClientFailure.RateLimit().Message, true);
                    }
                    // The continue still runs the finally block, so the end trace is written
                    // before the next attempt on this origin, or on the next origin after the
                    // second attempt.
                    if (loginReply.Status >= 500) {
                        attemptTrace["decision"] = "retry-server-error";
                        lastFailure = LoginFailure(parsedReply, fail);
                        continue;
                    }
                    // Any other non-2xx status, such as 404, stops the login immediately without
                    // trying other origins.
                    if (loginReply.Status < 200 || loginReply.Status >= 300) {
                        throw LoginFailure(parsedReply, fail);
                    }
                    int loginStatus;
                    try {
                        // Both 1 and "1" are accepted; a missing, non-numeric or other-typed
                        // status retries without setting lastFailure.
                        JToken? statusToken = parsedReply?["status"];
                        if (statusToken == null ||
                            (statusToken.Type != JTokenType.Integer &&
                             statusToken.Type != JTokenType.String) ||
                            !int.TryParse((string)statusToken, out loginStatus)) {
                            attemptTrace["decision"] = "retry-invalid-status";
                            continue;
                        }
                    } catch (Exception ex) when (ex is FormatException
                            || ex is JsonException
                            || ex is DecoderFallbackException) {
                        attemptTrace["decision"] = "retry-invalid-status";
                        continue;
                    }
                    // Any parsed status other than 1, such as 0, means the server refused the
                    // login.
                    if (loginStatus != 1) {
                        throw LoginFailure(parsedReply, "登录被拒绝");
                    }
                    attemptTrace["decision"] = "login-accepted";
                    return new Session {
                        Email = email,
                        Password = password,
                        Origin = origin,
                        RawLogin = loginReply.Body,
                        LoginHttpStatus = loginReply.Status
                    };
                } catch (Exception ex) when (ex is IOException
                        || ex is HttpRequestException) {
                    attemptTrace["result"] = "network-failure";
                    attemptTrace["decision"] = "retry";
                    attemptTrace["error"] = NetworkDiagnostics.Failure(ex);
                    log?.Write("login-network", attemptTrace.ToString());
                } catch (OperationCanceledException) {
                    attemptTrace["result"] = "cancelled";
                    throw;
                } catch (ClientFailure) {
                    attemptTrace["result"] = "rejected";
                    throw;
                } finally {
                    attemptTrace["stage"] = "end";
                    attemptTrace["elapsed_ms"] = attemptElapsed.ElapsedMilliseconds;
                    attemptTrace["login_elapsed_ms"] = loginElapsed.ElapsedMilliseconds;
                    log?.Write("login-request", attemptTrace.ToString());
                }
            }
        }
        log?.Write("login-exhausted", new JObject {
            ["login_id"] = loginId,
            ["operation_id"] = operationId,
            ["attempts"] = loginSequence,
            ["elapsed_ms"] = loginElapsed.ElapsedMilliseconds,
            ["server_failure_received"] = lastFailure != null
        }.ToString());
        // The generic fallback message says the login entry cannot be reached for now and asks the
        // user to retry later.
        throw lastFailure ?? new ClientFailure("登录入口暂时无法连接，请稍后重试");
    }

    /// <summary>
    /// True for a 401 with invalid_credentials or a 403 with one of the six listed codes; a code
    /// that is not a JSON string counts as no code and gives false.
    /// </summary>
    private static bool RejectsSavedAccount(int httpStatus, JObject? json) {
        string? code = json?["code"]?.Type == JTokenType.String
            ? (string?)json["code"] : null;
        if (httpStatus == 401 && code == "invalid_credentials") return true;
        if (httpStatus != 403) return false;
        return code == "account_unavailable"
            || code == "plan_device_quota_exceeded"
            || code == "device_limit_exceeded"
            || code == "employee_device_limit_exceeded"
            || code == "employee_credential_unavailable"
            || code == "employee_device_mismatch";
    }

    /// <summary>
    /// The message is the reply's "reason" when it is a non-blank string, trimmed, otherwise the
    /// fallback, and it is cut to 500 characters. Credentials count as invalid when the code is
    /// invalid_credentials or the message, with whitespace removed and lowercased, contains a known
    /// phrase; for example "Invalid Password" becomes "invalidpassword" and matches.
    /// </summary>
    private static ClientFailure LoginFailure(JObject? json, string fallback,
                                              bool rateLimited = false) {
        string message = json?["reason"]?.Type == JTokenType.String
            ? (string)json["reason"]! : fallback;
        message = string.IsNullOrWhiteSpace(message)
            ? fallback : message.Trim();
        string normalized = new string(System.Linq.Enumerable
            .Where(message, c => !char.IsWhiteSpace(c))
            .ToArray()).ToLowerInvariant();
        bool invalid = !rateLimited
            && (json?["code"]?.Type == JTokenType.String
                && (string)json["code"]! == "invalid_credentials"
                || new[] { "邮箱或者密码错误", "邮箱或密码错误", "账号或密码错误",
                           "invalidpassword", "incorrectpassword", "invalidcredentials" }
                    .Any(normalized.Contains));
        return new ClientFailure(message.Length <= 500
            ? message : message.Substring(0, 500), invalid, rateLimited);
    }

    /// <summary>
    /// attempted holds hashes of links already fetched, and is kept by the caller across calls so
    /// the same link is never fetched twice.
    /// </summary>
    public async Task<List<Node>> Nodes(Session session,
                                        HashSet<string> attempted,
                                        CancellationToken token,
                                        string? operationId = null) {
        string link;
        try {
            // A missing Enlink key, a non-string value or a decryption error all end up as the
            // same ClientFailure.
            link = decrypt!((string)session.Login["Enlink"]!);
        } catch (Exception ex) {
            log?.Write("subscription-result", new JObject {
                ["operation_id"] = operationId,
                ["result"] = "enlink-decode-failed",
                ["error_type"] = ex.GetType().Name
            }.ToString());
            throw new ClientFailure("Enlink 缺失或解密失败");
        }
        // Add returns false for a hash already present, which ends the update instead of fetching
        // the same subscription again.
        if (!attempted.Add(Validation.Hash(link))) {
            log?.Write("subscription-result", new JObject {
                ["operation_id"] = operationId,
                ["result"] = "reissued-same-link"
            }.ToString());
            throw new ClientFailure("服务端重复签发同一订阅地址，本次更新已结束");
        }
        Stopwatch elapsed = Stopwatch.StartNew();
        JObject trace = new JObject {
            ["operation_id"] = operationId,
            ["origin"] = NetworkDiagnostics.Origin(link),
            ["timeout_seconds"] = 25,
            ["stage"] = "begin"
        };
        log?.Write("subscription-request", trace.ToString());
        Reply reply;
        try {
            reply = await transport.Send(link, null, 8388608, 25,
                token).ConfigureAwait(false);
        } catch (Exception ex) when (ex is IOException
                || ex is HttpRequestException) {
            trace["result"] = "network-failure";
            trace["error"] = NetworkDiagnostics.Failure(ex);
            // A network failure is reported as SubscriptionExpiredException rather than
            // ClientFailure, so callers handle it the same way as an HTTP 410.
            throw new SubscriptionExpiredException();
        } catch (OperationCanceledException) {
            trace["result"] = "cancelled";
            throw;
        } finally {
            trace["stage"] = "end";
            trace["elapsed_ms"] = elapsed.ElapsedMilliseconds;
            // A network failure writes its end record under subscription-result; every other
            // outcome writes it under subscription-request.
            log?.Write(trace["result"]?.ToString() == "network-failure"
                ? "subscription-result" : "subscription-request",
                trace.ToString());
        }
        ClientFailure? reject = null;
        // Only 403 bodies are checked for device errors; a body that fails to parse gives a null
        // object, and that is passed to DeviceErrors.Parse as is.
        if (reply.Status == 403) {
            JObject? parsed = null;
            try { parsed = Validation.Json(reply.Body); } catch { }
            reject = DeviceErrors.Parse(parsed);
        }
        log?.Write("subscription-http", new JObject {
            ["operation_id"] = operationId,
            ["reject_code"] = reject?.DeviceCode,
            ["http_status"] = reply.Status,
            ["response_bytes"] = reply.Body?.Length,
            ["transport"] = reply.Diagnostics
        }.ToString());
        // Checks run in the order device rejection, 429, 410, then any other non-2xx status, so a
        // 403 without a recognised device error ends up in the generic HTTP failure.
        if (reject != null) throw reject;
        if (reply.Status == 429) throw ClientFailure.RateLimit();
        if (reply.Status == 410) throw new SubscriptionExpiredException();
        if (reply.Status < 200 || reply.Status >= 300)
            throw new ClientFailure("订阅请求失败（HTTP " + reply.Status + "）");
        try {
            int skipped;
            // skipped receives the count of entries the parser did not accept, and it is logged
            // next to the accepted count.
            List<Node> nodes = NodeParser.Subscription(reply.Body, out skipped);
            log?.Write("subscription-result", new JObject {
                ["operation_id"] = operationId,
                ["result"] = "parsed",
                ["accepted"] = nodes.Count,
                ["skipped"] = skipped
            }.ToString());
            return nodes;
        } catch (Exception ex) when (ex is FormatException
                || ex is DecoderFallbackException) {
            log?.Write("subscription-result", new JObject {
                ["operation_id"] = operationId,
                ["result"] = "parse-failed",
                ["error_type"] = ex.GetType().Name
            }.ToString());
            throw new ClientFailure("订阅解析失败：没有可用的 VLESS、Hy2 或 AnyTLS 节点");
        }
    }
}

/// <summary>
/// Thrown by Nodes both for an HTTP 410 and for a network failure on the subscription link, and it
/// carries no message.
/// </summary>
public sealed class SubscriptionExpiredException : Exception {}
