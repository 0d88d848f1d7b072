/*
 * Carries remote-execution permissions through an async flow, and signs and sends requests to the
 * remote server API. RemoteServerClient derives an account key from the configured server URL and
 * license. It enrolls a device once per account and kind, stores the credential, and records which
 * account owns each device id. Every HTTP or WebSocket request then gets license, timestamp,
 * nonce, signature and optional device-credential headers. SendAsync unwraps a
 * success/errorCode/message/data envelope, and ExecuteAsync submits a command and polls it. A
 * device must first come from EnsureEnrolledAsync, because ValidateIdentity rejects device ids
 * that are not mapped to the current account.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraneRen.Core.Configuration;
using BraneRen.Core.Utils;

namespace BraneRen.Core.Remote;

/// <summary>Describes side effects that a remote controller must explicitly authorize.</summary>
public sealed record RemoteExecutionPermissions(
    string WorkspaceRoot,
    bool CanWriteWorkspace = false,
    bool CanRunCommands = false,
    bool CanRunSkillScripts = false,
    bool CanTakeScreenshot = false,
    bool WorkspaceToolsOnly = false);

/// <summary>Carries the signed grant and workspace for one asynchronous remote chat execution.</summary>
public static class RemoteExecutionScope
{
    /// <summary>Keeps only the remote-eligible tools in an otherwise normal chat pipeline.</summary>
    public const string WorkspaceToolsPipelineKey = "remote-workspace-tools";

    /// <summary>
    /// AsyncLocal lets each asynchronous flow see its own grant, so concurrent remote requests do
    /// not share permissions or denied-tool lists.
    /// </summary>
    private static readonly AsyncLocal<State?> CurrentState = new();

    /// <summary>Gets permissions for the current asynchronous flow, or null for local execution.</summary>
    public static RemoteExecutionPermissions? Current => CurrentState.Value?.Permissions;

    /// <summary>Gets the server-assigned stable identifier for the current device turn, when present.</summary>
    public static string? CurrentTurnId => CurrentState.Value?.TurnId;

    /// <summary>Gets whether this asynchronous flow was entered from a signed remote request.</summary>
    public static bool IsActive => CurrentState.Value is not null;

    /// <summary>Gets whether remote tools should use a stateless single-tool session.</summary>
    public static bool IsWorkspaceToolsOnly => Current?.WorkspaceToolsOnly == true;

    /// <summary>Lists tools denied during the current remote request.</summary>
    public static IReadOnlyList<string> DeniedTools
        => CurrentState.Value?.Denied.Keys.Order(StringComparer.Ordinal).ToArray()
            ?? Array.Empty<string>();

    /// <summary>Enters a grant-bound scope and returns a scope that restores the prior one.</summary>
    public static IDisposable Enter(
        RemoteExecutionPermissions permissions,
        Func<bool> isGrantCurrent,
        string? turnId = null)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(isGrantCurrent);
        // The workspace root must already be absolute; GetFullPath below only normalizes it, for
        // example turning C:\work\..\ws into C:\ws.
        if (!Path.IsPathFullyQualified(permissions.WorkspaceRoot))
        {
            throw new ArgumentException("The remote workspace must be a local absolute path.", nameof(permissions));
        }

        // The outer state is kept so that disposing a nested scope restores it instead of leaving
        // the flow with no scope.
        State? prior = CurrentState.Value;
        var state = new State(
            permissions with { WorkspaceRoot = Path.GetFullPath(permissions.WorkspaceRoot) },
            isGrantCurrent,
            turnId);
        CurrentState.Value = state;
        return new Scope(state, prior);
    }

    /// <summary>Checks that the current flow still observes a live grant; local flows are permitted.</summary>
    public static bool EnsureCurrent()
    {
        State? state = CurrentState.Value;
        // With no scope the flow is local, and nothing needs revalidating.
        if (state is null)
        {
            return true;
        }

        // A grant callback that throws is treated the same as a revoked grant.
        try
        {
            if (state.IsGrantCurrent())
            {
                return true;
            }
        }
        catch
        {
            // Fail closed without surfacing provider exceptions in command results.
        }

        // A revoked grant is recorded as the pseudo-tool "grant_revoked", so it shows up in
        // DeniedTools.
        RecordDenied("grant_revoked");
        return false;
    }

    /// <summary>Records a denied remote tool only within the scope that disabled it.</summary>
    public static void RecordDenied(string tool)
        => CurrentState.Value?.Denied.TryAdd(tool, 0);

    private sealed class State(
        RemoteExecutionPermissions permissions,
        Func<bool> isGrantCurrent,
        string? turnId)
    {
        public string? TurnId { get; } = turnId;
        public RemoteExecutionPermissions Permissions { get; } = permissions;
        public Func<bool> IsGrantCurrent { get; } = isGrantCurrent;
        /// <summary>
        /// Only the keys matter; TryAdd collapses repeated denials of the same tool into one entry,
        /// and the concurrent dictionary allows recording from parallel work in the same flow.
        /// </summary>
        public ConcurrentDictionary<string, byte> Denied { get; } = new(StringComparer.Ordinal);
    }

    private sealed class Scope(State state, State? previous) : IDisposable
    {
        /// <summary>
        /// Set to 1 by the first Dispose; Interlocked.Exchange makes later calls no-ops.
        /// </summary>
        private int _disposed;

        public void Dispose()
        {
            // The prior state is restored only while this scope's state is still current, so
            // disposing it while a later-entered scope is active leaves that later scope in place.
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && ReferenceEquals(CurrentState.Value, state))
            {
                CurrentState.Value = previous;
            }
        }
    }
}

/// <summary>Represents a server-facing error with a stable internal code.</summary>
public sealed class RemoteApiException(string code, string message, HttpStatusCode? statusCode = null)
    : Exception(message)
{
    /// <summary>Gets the stable error code.</summary>
    public string Code { get; } = code;

    /// <summary>Gets the HTTP status code when the failure came from HTTP.</summary>
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

/// <summary>Signs and invokes remote server APIs with the client's configured license identity.</summary>
public sealed class RemoteServerClient(
    ConfigService config,
    HttpClient http,
    IRemoteCredentialStore credentials)
{
    private readonly ConfigService _config = config;
    private readonly HttpClient _http = http;
    private readonly IRemoteCredentialStore _credentials = credentials;
    /// <summary>
    /// Serializes enrollment so that concurrent callers cannot both find no saved credential and
    /// each enroll the same kind.
    /// </summary>
    private readonly SemaphoreSlim _enrollmentGate = new(1, 1);
    /// <summary>
    /// Maps device id to the account key it was enrolled under. It is filled only by
    /// EnsureEnrolledAsync, read by ValidateIdentity, and guarded by locking the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, string> _identityAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// An 8 MiB cap on buffered response bodies, enforced by ReadLimitedAsync.
    /// </summary>
    private const int MaxResponseBytes = 8 * 1024 * 1024;

    /// <summary>Returns a stored enrollment or creates one for the configured device.</summary>
    public async Task<RemoteDeviceEnrollment> EnsureEnrolledAsync(
        string kind,
        string name,
        CancellationToken ct = default)
    {
        // Only these two device kinds are accepted.
        if (kind is not ("pc" or "controller"))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        await _enrollmentGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The account is captured before any await so it can be compared again once enrollment
            // returns.
            var account = Account();
            RemoteDeviceEnrollment? saved = await _credentials
                .LoadAsync(account.AccountKey, kind, ct).ConfigureAwait(false);
            if (saved is null)
            {
                string deviceId = _config.LoadConfig().DeviceId;
                saved = await SendAsync<RemoteDeviceEnrollment>(
                    HttpMethod.Post,
                    "devices/enroll",
                    new RemoteDeviceEnrollmentRequest(deviceId, name, kind),
                    ct: ct).ConfigureAwait(false);
                // If the configured account changed during the enroll call, the new credential is
                // discarded rather than saved under the wrong account key.
                if (Account().AccountKey != account.AccountKey)
                {
                    throw new RemoteApiException("account_changed", "账号已切换，请重新连接设备。");
                }
                await _credentials.SaveAsync(account.AccountKey, saved, ct).ConfigureAwait(false);
            }
            // This check also applies to credentials loaded from the store, so a stored enrollment
            // of the wrong kind or with blank fields is rejected.
            if (saved.Kind != kind || string.IsNullOrWhiteSpace(saved.DeviceId)
                || string.IsNullOrWhiteSpace(saved.DeviceCredential))
            {
                throw new RemoteApiException("invalid_device_identity", "设备凭证不可用，请重新注册设备。");
            }
            lock (_identityAccounts)
            {
                // Registering the device here is what allows later SendAsync, ExecuteAsync and
                // ConnectHostAsync calls to pass ValidateIdentity.
                _identityAccounts[saved.DeviceId] = account.AccountKey;
            }
            return saved;
        }
        finally
        {
            _enrollmentGate.Release();
        }
    }

    /// <summary>Sends an enveloped request and returns its typed data payload.</summary>
    public async Task<T> SendAsync<T>(
        HttpMethod method,
        string relativePath,
        object? body = null,
        RemoteDeviceEnrollment? device = null,
        CancellationToken ct = default)
    {
        var account = Account();
        // Throws account_changed when the device was not enrolled under the current account;
        // requests without a device skip this check.
        ValidateIdentity(account.AccountKey, device);
        Uri endpoint = Endpoint(account.BaseUrl, relativePath);
        // The body is serialized once, so the exact text that is signed is also the text that is
        // sent.
        string? bodyText = body is null ? null : JsonSerializer.Serialize(body, RemoteProtocol.Json);
        using var request = new HttpRequestMessage(method, endpoint);
        if (bodyText is not null)
        {
            request.Content = new StringContent(bodyText, Encoding.UTF8, "application/json");
        }
        // Only endpoint.AbsolutePath is signed; a query string such as the one built by
        // GetEventsAsync is not part of the signed path.
        AddHeaders(
            (key, value) => request.Headers.TryAddWithoutValidation(key, value),
            account.LicenseKey,
            account.DeviceId,
            method.Method,
            endpoint.AbsolutePath,
            bodyText,
            device);

        using HttpResponseMessage response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        await using Stream responseStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Headers-only completion plus ReadLimitedAsync streams the body and stops with
        // response_too_large beyond 8 MiB instead of buffering without limit.
        byte[] responseBytes = await ReadLimitedAsync(responseStream, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Defaults carry the numeric status, so for a 503 the message contains 503; errorCode
            // and message from a JSON body override them, while a body that is not JSON keeps the
            // defaults.
            string errorCode = "remote_request_failed";
            string errorMessage = $"远程连接请求失败（{(int)response.StatusCode}）。";
            try
            {
                using JsonDocument failure = JsonDocument.Parse(responseBytes);
                if (failure.RootElement.TryGetProperty("errorCode", out JsonElement code))
                    errorCode = code.GetString() ?? errorCode;
                if (failure.RootElement.TryGetProperty("message", out JsonElement message))
                    errorMessage = message.GetString() ?? errorMessage;
            }
            catch (JsonException)
            {
            }
            throw new RemoteApiException(errorCode, errorMessage, response.StatusCode);
        }
        // Rechecks the account after the round trip so that a response obtained for an account
        // that has since been switched is not returned.
        if (Account().AccountKey != account.AccountKey)
        {
            throw new RemoteApiException("account_changed", "账号已切换，请重新连接设备。");
        }

        using JsonDocument document = JsonDocument.Parse(responseBytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("success", out JsonElement success))
        {
            throw new RemoteApiException("invalid_response", "远程服务返回了无效响应。");
        }
        // Only a JSON literal true counts as success; for example "success": "true" as a string is
        // treated as a rejection.
        if (success.ValueKind != JsonValueKind.True)
        {
            string? code = document.RootElement.TryGetProperty("errorCode", out JsonElement codeElement)
                ? codeElement.GetString() : null;
            string? message = document.RootElement.TryGetProperty("message", out JsonElement messageElement)
                ? messageElement.GetString() : null;
            throw new RemoteApiException(code ?? "remote_request_failed", message ?? "远程服务拒绝了请求。");
        }
        if (!document.RootElement.TryGetProperty("data", out JsonElement data))
        {
            throw new RemoteApiException("invalid_response", "远程服务返回了空响应。");
        }
        // A data value of JSON null deserializes to null for reference types and is reported as an
        // empty response.
        return data.Deserialize<T>(RemoteProtocol.Json)
            ?? throw new RemoteApiException("invalid_response", "远程服务返回了空响应。");
    }

    /// <summary>Submits a command and observes its terminal state through bounded polling.</summary>
    public async Task<T> ExecuteAsync<T>(
        RemoteDeviceEnrollment device,
        string targetId,
        string operation,
        object payload,
        string? requestId = null,
        CancellationToken ct = default)
    {
        // Operations outside RemoteOperations' supported set are rejected before any request is
        // made.
        if (!RemoteOperations.IsSupported(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation));
        }
        var request = new RemoteCommandRequest(
            requestId ?? Guid.NewGuid().ToString("N"),
            operation,
            JsonSerializer.Serialize(payload, RemoteProtocol.Json));
        RemoteCommandResult result = await SendAsync<RemoteCommandResult>(
            HttpMethod.Post,
            $"devices/{Uri.EscapeDataString(targetId)}/commands",
            request,
            device,
            ct).ConfigureAwait(false);

        // The 45-second budget starts after submission. With 350 ms between polls this allows
        // roughly 128 polls, fewer once request latency is counted.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(45);
        while (result.State is "pending" or "dispatched")
        {
            if (DateTimeOffset.UtcNow >= deadline)
            {
                // A timeout throws without resubmitting the command.
                throw new RemoteApiException(
                    "command_response_timeout",
                    "电脑尚未返回确认，请检查连接状态；请求不会被自动重复执行。");
            }
            await Task.Delay(TimeSpan.FromMilliseconds(350), ct).ConfigureAwait(false);
            result = await SendAsync<RemoteCommandResult>(
                HttpMethod.Get,
                $"commands/{Uri.EscapeDataString(result.CommandId)}",
                ct: ct,
                device: device).ConfigureAwait(false);
        }
        // Any terminal state other than "succeeded" becomes an exception carrying the command's
        // own error code and message when present.
        if (result.State != "succeeded")
        {
            throw new RemoteApiException(
                result.ErrorCode ?? "command_failed",
                result.ErrorMessage ?? "电脑未能执行该请求。");
        }
        // A missing payload is parsed as the JSON "null", which yields null for reference types
        // and the invalid_command_response error.
        return JsonSerializer.Deserialize<T>(result.PayloadJson ?? "null", RemoteProtocol.Json)
            ?? throw new RemoteApiException("invalid_command_response", "电脑返回了空结果。");
    }

    /// <summary>Reads ordered host-to-controller session events.</summary>
    public Task<RemoteEventBatch> GetEventsAsync(
        RemoteDeviceEnrollment device,
        string targetId,
        string sessionId,
        long afterSequence,
        CancellationToken ct = default)
        => SendAsync<RemoteEventBatch>(
            HttpMethod.Get,
            $"devices/{Uri.EscapeDataString(targetId)}/events?sessionId={Uri.EscapeDataString(sessionId)}"
                + $"&afterSequence={afterSequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            device: device,
            ct: ct);

    /// <summary>Opens the session WebSocket with the same account and device identities as HTTP.</summary>
    public async Task<ClientWebSocket> ConnectHostAsync(
        RemoteDeviceEnrollment device,
        CancellationToken ct = default)
    {
        // Only a "pc" enrollment may open the host socket.
        if (device.Kind != "pc")
        {
            throw new ArgumentException("A host identity is required.", nameof(device));
        }
        var account = Account();
        ValidateIdentity(account.AccountKey, device);
        Uri endpoint = Endpoint(account.BaseUrl, "connect");
        // The socket URL mirrors the HTTP endpoint: https becomes wss, and the loopback-only http
        // becomes ws.
        Uri webSocketEndpoint = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
        }.Uri;
        var socket = new ClientWebSocket();
        // Keep-alive pings every 15 seconds, waiting up to 15 seconds for a reply, let a silent
        // connection be detected.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
        // The handshake is signed as a GET on the HTTP path, exactly like SendAsync requests, so
        // the server can verify it the same way.
        AddHeaders(
            socket.Options.SetRequestHeader,
            account.LicenseKey,
            account.DeviceId,
            HttpMethod.Get.Method,
            endpoint.AbsolutePath,
            null,
            device);
        try
        {
            await socket.ConnectAsync(webSocketEndpoint, ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // The socket is disposed when the connection attempt fails; on success the caller owns
            // it and must dispose it.
            socket.Dispose();
            throw;
        }
    }

    private void ValidateIdentity(string accountKey, RemoteDeviceEnrollment? device)
    {
        if (device is null)
        {
            return;
        }
        lock (_identityAccounts)
        {
            if (!_identityAccounts.TryGetValue(device.DeviceId, out string? enrolledAccount)
                || enrolledAccount != accountKey)
            {
                throw new RemoteApiException(
                    "account_changed",
                    "设备尚未在当前账号注册，请重新连接。");
            }
        }
    }

    private (string BaseUrl, string LicenseKey, string AccountKey, string DeviceId) Account()
    {
        // Config is reloaded on every call, so a changed server URL or license takes effect on the
        // next request and is what the account-change checks compare against.
        ClientConfig config = _config.LoadConfig();
        string baseUrl = config.EffectiveServerUrl.TrimEnd('/');
        var uri = new Uri(baseUrl, UriKind.Absolute);
        bool loopbackHttp = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (uri.Scheme != Uri.UriSchemeHttps && !loopbackHttp)
        {
            throw new RemoteApiException("secure_transport_required", "远程连接需要 HTTPS 服务地址。");
        }
        // User info, a query or a fragment in the base URL would corrupt endpoints built by
        // appending path text, so such URLs are rejected.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new RemoteApiException("invalid_server_address", "远程服务地址无效。");
        }
        if (string.IsNullOrWhiteSpace(config.LicenseKey))
        {
            throw new RemoteApiException("login_required", "请先登录账号。");
        }
        string accountKey = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl + "|" + config.LicenseKey)));
        return (baseUrl, config.LicenseKey, accountKey, config.DeviceId);
    }

    private static Uri Endpoint(string baseUrl, string relativePath)
    {
        // Blocks traversal and absolute URLs. Uri.EscapeDataString leaves dots intact, so an
        // escaped id containing ".." is rejected here too.
        if (relativePath.Contains("..", StringComparison.Ordinal)
            || relativePath.Contains("://", StringComparison.Ordinal))
        {
            throw new ArgumentException("A remote API relative path is required.", nameof(relativePath));
        }
        // For example "devices/abc/commands" becomes baseUrl +
        // "/api/v1/client/remote/devices/abc/commands"; leading slashes are trimmed to avoid a
        // doubled separator.
        return new Uri(baseUrl + "/api/v1/client/remote/" + relativePath.TrimStart('/'));
    }

    private static void AddHeaders(
        Action<string, string> add,
        string license,
        string deviceId,
        string method,
        string path,
        string? body,
        RemoteDeviceEnrollment? device)
    {
        // A fresh timestamp and nonce are generated for every request or handshake and are
        // included in the signature.
        var (timestamp, nonce) = RequestSigner.GenerateParameters();
        add("X-License-Key", license);
        // The configured device id header is added only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(deviceId))
            add("X-Device-Id", deviceId);
        add("X-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        add("X-Nonce", nonce);
        add("X-Signature", RequestSigner.SignRequest(method, path, timestamp, nonce, body, license));
        // Device headers are attached only for device-bound calls; account-level calls such as
        // enrollment send the license headers alone.
        if (device is not null)
        {
            add("X-Remote-Device-Id", device.DeviceId);
            add("X-Remote-Device-Credential", device.DeviceCredential);
        }
    }

    private static async Task<byte[]> ReadLimitedAsync(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so a body of exactly 8,388,608 bytes passes; for
            // example 8,388,000 buffered plus an 8,192-byte read gives 8,396,192 and throws.
            if (buffer.Length + read > MaxResponseBytes)
            {
                throw new RemoteApiException("response_too_large", "远程响应超出大小限制。");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
