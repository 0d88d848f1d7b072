using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraneRen.Milanor.DaemonAdapter;

/// <summary>
/// One pairing with 行之's delegation peer on this computer: the bearer token it issued, the
/// workspace it confirmed and when the authorization expires. Runs are started, polled, approved,
/// cancelled and downloaded under delegation/v1/ of the address in the pairing text
/// ("{peer}/delegation/v1/#{code}"), over HTTP/2. The connection ends when it expires, when 行之 answers
/// authorization_ended, or when it is disposed.
/// </summary>
public sealed class MilanorBraneRenDelegationClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _expiry = new();

    private sealed record PairingResponse(string PairingId, string AccessToken, string Workspace, DateTimeOffset ExpiresAt);
    private sealed record ErrorResponse(string? Code);

    private MilanorBraneRenDelegationClient(HttpClient http, PairingResponse pairing)
    {
        _http = http;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pairing.AccessToken);
        PairingId = pairing.PairingId;
        WorkspaceLabel = pairing.Workspace;
        ExpiresAt = pairing.ExpiresAt;
        _ = WatchExpiryAsync();
    }

    public string PairingId { get; }
    public string WorkspaceLabel { get; }
    public DateTimeOffset ExpiresAt { get; }
    public bool IsReachable => !_ended.Task.IsCompleted;
    /// <summary>Completes when the connection ends, whatever the reason.</summary>
    public Task ConnectionEnded => _ended.Task;

    /// <summary>Redeems a pairing text of a 行之 on this computer for the given client scope.</summary>
    public static async Task<MilanorBraneRenDelegationClient> PairAsync(string pairing, string scope, CancellationToken ct)
    {
        if (!Uri.TryCreate(pairing?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !uri.IsLoopback || uri.Fragment.Length < 2)
            throw new MilanorDelegationException("invalid_pairing", "配对信息无效。请在行之重新点「生成并复制」。");
        var http = new HttpClient { BaseAddress = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/") };
        try
        {
            var response = await SendAsync<PairingResponse>(http, HttpMethod.Post, "pairings", new { code = uri.Fragment[1..], scope }, ct);
            return new MilanorBraneRenDelegationClient(http, response);
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }

    public Task<DelegationRun> StartAsync(DelegationStartRequest request, CancellationToken ct) => SendAsync<DelegationRun>(HttpMethod.Post, "runs", request, ct);
    public Task<DelegationRun> GetAsync(string runId, CancellationToken ct) => SendAsync<DelegationRun>(HttpMethod.Get, Run(runId), null, ct);
    public Task<DelegationRun> ApprovePlanAsync(string runId, DelegationPlan plan, CancellationToken ct) => SendAsync<DelegationRun>(HttpMethod.Post, Run(runId) + "/plan/approve", new { plan.PlanId }, ct);
    public Task<DelegationRun> CancelAsync(string runId, CancellationToken ct) => SendAsync<DelegationRun>(HttpMethod.Post, Run(runId) + "/cancel", null, ct);

    /// <summary>Downloads a completed run's artifact; bytes that differ in size or SHA-256 from the artifact are refused.</summary>
    public async Task<byte[]> DownloadArtifactAsync(string runId, DelegationArtifact artifact, CancellationToken ct)
    {
        using var response = await SendRawAsync(HttpMethod.Get, Run(runId) + "/artifact", null, ct);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        if (bytes.LongLength != artifact.Size || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new MilanorDelegationException("artifact_mismatch", "下载的行之成果与记录不一致，未导入。");
        return bytes;
    }

    public void Dispose()
    {
        End();
        _http.Dispose();
    }

    private void End()
    {
        _expiry.Cancel();
        _ended.TrySetResult();
    }

    private async Task WatchExpiryAsync()
    {
        try
        {
            // Waits in steps of at most a day, the longest delay a timer takes.
            for (var remaining = ExpiresAt - DateTimeOffset.UtcNow; remaining > TimeSpan.Zero; remaining = ExpiresAt - DateTimeOffset.UtcNow)
                await Task.Delay(remaining < TimeSpan.FromDays(1) ? remaining : TimeSpan.FromDays(1), _expiry.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        End();
    }

    private static string Run(string runId) => "runs/" + Uri.EscapeDataString(runId);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendRawAsync(method, path, body, ct);
        return await ReadAsync<T>(response, ct);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try
        {
            return await SendCheckedAsync(_http, method, path, body, ct);
        }
        catch (MilanorDelegationException error) when (error.Code == "authorization_ended")
        {
            End();
            throw;
        }
    }

    private static async Task<T> SendAsync<T>(HttpClient http, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendCheckedAsync(http, method, path, body, ct);
        return await ReadAsync<T>(response, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new JsonException("Empty response");
        }
        catch (JsonException error)
        {
            throw new MilanorDelegationException("invalid_response", "行之返回了无法识别的结果，请核对原委托。", true, error);
        }
    }

    /// <summary>
    /// Sends one request. A request that never got an answer is ambiguous: it may have reached 行之.
    /// An error answer carries the peer's code.
    /// </summary>
    private static async Task<HttpResponseMessage> SendCheckedAsync(HttpClient http, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // 行之 serves its loopback port as cleartext HTTP/2, so the request is sent as HTTP/2
            // from the start (prior knowledge).
            using var request = new HttpRequestMessage(method, path)
            {
                Content = body is null ? null : JsonContent.Create(body, options: Json),
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact
            };
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new MilanorDelegationException("peer_unreachable", "无法连接行之，请确认行之正在运行。", true, error);
        }
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string? code = null;
            try { code = (await response.Content.ReadFromJsonAsync<ErrorResponse>(Json, ct))?.Code; }
            catch (Exception error) when (error is JsonException or NotSupportedException) { }
            code ??= "http_" + (int)response.StatusCode;
            throw new MilanorDelegationException(code, code switch
            {
                "authorization_ended" => "行之已结束本次授权，请重新连接行之。",
                "run_not_found" => "行之没有找到原执行。请在行之查看原执行后再处理本机记录。",
                "pairing_invalid" => "配对信息已失效或已使用。请在行之重新生成配对信息。",
                "plan_changed" or "plan_not_pending" => "执行计划已变化，请刷新后重新确认。",
                _ => $"行之拒绝了请求（{code}）。"
            }, response.StatusCode >= HttpStatusCode.InternalServerError);
        }
    }
}
