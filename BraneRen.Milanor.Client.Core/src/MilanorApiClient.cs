/*
 * Wraps the service's HTTP API in typed async calls. Each public method builds a path relative to
 * the base address, picks a body and an optional idempotency key, and hands the request to
 * SendAsync when it wants a JSON reply or to SendEmptyAsync when it ignores the reply. Session
 * state (actor, role, token, expiry) is set by ApplySession, LoginAsync or RegisterAsync, and
 * later calls read it to add the bearer header. Failed responses pass through
 * CreateExceptionAsync, and a 401 on a call that needs a session first raises SessionInvalidated.
 * The avatar and artifact downloads skip these helpers and read raw bytes instead.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Core;

/// <summary>
/// Holds one session and one HttpClient. All JSON calls share SendAsync, which adds Accept, a
/// request id, an optional Idempotency-Key and the bearer token, and maps failures to
/// MilanorApiException.
/// </summary>
public sealed class MilanorApiClient : IDisposable
{
    /// <summary>
    /// Created or received in the constructor and disposed by Dispose, including an instance the
    /// caller passed in, so a shared HttpClient must not be handed over.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set once by Dispose. SendAsync and SendEmptyAsync check it first and throw
    /// ObjectDisposedException. The two byte-download methods do not check it and go straight to
    /// the disposed HttpClient.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Needs no session, yet SendAsync still attaches the bearer token if one is held.
    /// </summary>
    public Task<ServiceHealthResponse> GetHealthAsync(CancellationToken ct)
        => SendAsync<ServiceHealthResponse>(HttpMethod.Get, "health", body: null, idempotencyKey: null, requiresSession: false, ct);

    public Task<DesktopCapabilitiesResponse> GetCapabilitiesAsync(CancellationToken ct)
        => SendAsync<DesktopCapabilitiesResponse>(HttpMethod.Get, "api/milanor/desktop/capabilities", body: null, idempotencyKey: null, requiresSession: true, ct);

    /// <summary>
    /// actorId is escaped as a single path segment, so "a/b" becomes "a%2Fb" and cannot add a level
    /// to the route. operationId is sent as the Idempotency-Key header.
    /// </summary>
    public Task<UserProfileResponse> UpdateProfileAsync(string actorId, string displayName, string operationId, CancellationToken ct)
        => SendAsync<UserProfileResponse>(
            HttpMethod.Post,
            $"api/milanor/users/{Uri.EscapeDataString(actorId)}/profile",
            new UpdateProfileRequest(displayName),
            operationId,
            requiresSession: true,
            ct);

    public Task<UserProfileResponse> UploadAvatarAsync(string actorId, UploadAvatarRequest request, string operationId, CancellationToken ct)
        => SendAsync<UserProfileResponse>(
            HttpMethod.Post,
            $"api/milanor/users/{Uri.EscapeDataString(actorId)}/avatar",
            request,
            operationId,
            requiresSession: true,
            ct);

    /// <summary>下载指定用户的头像原始字节；调用方负责判断返回内容。</summary>
    public async Task<byte[]> GetAvatarBytesAsync(string actorId, CancellationToken ct)
    {
        // Builds its own request instead of calling SendAsync, so no Accept header, request id,
        // disposed check or session check is added. A 401 here does not raise SessionInvalidated.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"api/milanor/users/{Uri.EscapeDataString(actorId)}/avatar");
        // Without a token the request goes out anonymously rather than being refused locally.
        if (!string.IsNullOrWhiteSpace(AccessToken))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await _httpClient.SendAsync(request, ct);
        // Failures are mapped by the same CreateExceptionAsync as the JSON calls, so callers catch
        // the same MilanorApiException.
        if (!response.IsSuccessStatusCode)
            throw await CreateExceptionAsync(response, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>批量解析身份的显示名。</summary>
    public Task<List<ActorNameResponse>> GetActorNamesAsync(IEnumerable<string> actorIds, CancellationToken ct)
    {
        // Duplicates are removed by ordinal comparison before joining. For example ["a","b","a"]
        // becomes "a,b", which the escape below sends as "ids=a%2Cb". An empty sequence yields
        // "ids=". A null sequence makes Distinct throw ArgumentNullException before any request is
        // sent.
        var ids = string.Join(",", actorIds.Distinct(StringComparer.Ordinal));
        return SendAsync<List<ActorNameResponse>>(
            HttpMethod.Get,
            $"api/milanor/users?ids={Uri.EscapeDataString(ids)}",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            ct);
    }

    public Task<UserPreferencesResponse> GetPreferencesAsync(string actorId, CancellationToken ct)
        => SendAsync<UserPreferencesResponse>(
            HttpMethod.Get,
            $"api/milanor/users/{Uri.EscapeDataString(actorId)}/preferences",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            ct);

    /// <summary>
    /// autoApprove is the only field in the body. operationId becomes the Idempotency-Key, so a
    /// retry with the same id sends the same key.
    /// </summary>
    public Task<UserPreferencesResponse> UpdatePreferencesAsync(
        string actorId,
        bool autoApprove,
        string operationId,
        CancellationToken ct)
        => SendAsync<UserPreferencesResponse>(
            HttpMethod.Post,
            $"api/milanor/users/{Uri.EscapeDataString(actorId)}/preferences",
            new UpdateUserPreferencesRequest(autoApprove),
            operationId,
            requiresSession: true,
            ct);

    public Task<BalanceResponse> GetBalanceAsync(CancellationToken ct)
        => SendAsync<BalanceResponse>(HttpMethod.Get, "api/milanor/balance", body: null, idempotencyKey: null, requiresSession: true, ct);

    public Task<WithdrawalRulesResponse> GetWithdrawalRulesAsync(CancellationToken ct)
        => SendAsync<WithdrawalRulesResponse>(HttpMethod.Get, "api/milanor/balance/withdrawal-rules", body: null, idempotencyKey: null, requiresSession: true, ct);

    /// <summary>
    /// The caller supplies operationId as the Idempotency-Key. A blank value means SendAsync sends
    /// no key header at all.
    /// </summary>
    public Task<BalanceResponse> TopUpAsync(TopUpRequest request, string operationId, CancellationToken ct)
        => SendAsync<BalanceResponse>(HttpMethod.Post, "api/milanor/balance/topup", request, operationId, requiresSession: true, ct);

    /// <summary>
    /// page and pageSize are formatted as plain integers. A null kind becomes an empty value, for
    /// example "page=1&amp;pageSize=20&amp;kind=".
    /// </summary>
    public Task<BalanceTransactionPageResponse> GetTransactionsAsync(string? kind, int page, int pageSize, CancellationToken ct)
        => SendAsync<BalanceTransactionPageResponse>(
            HttpMethod.Get,
            $"api/milanor/balance/transactions?page={page}&pageSize={pageSize}&kind={Uri.EscapeDataString(kind ?? string.Empty)}",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            ct);

    public Task<List<WithdrawalResponse>> GetWithdrawalsAsync(CancellationToken ct)
        => SendAsync<List<WithdrawalResponse>>(HttpMethod.Get, "api/milanor/balance/withdrawals", body: null, idempotencyKey: null, requiresSession: true, ct);

    public Task<WithdrawalResponse> RequestWithdrawalAsync(WithdrawalRequest request, string operationId, CancellationToken ct)
        => SendAsync<WithdrawalResponse>(HttpMethod.Post, "api/milanor/balance/withdrawals", request, operationId, requiresSession: true, ct);

    public Task<NotificationFeedResponse> GetNotificationsAsync(int limit, CancellationToken ct)
        => SendAsync<NotificationFeedResponse>(
            HttpMethod.Get,
            $"api/milanor/notifications?limit={limit}",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            ct);

    /// <summary>
    /// Unlike most POSTs here, this one sends no Idempotency-Key.
    /// </summary>
    public Task<NotificationFeedResponse> MarkNotificationsReadAsync(IReadOnlyList<string> ids, CancellationToken ct)
        => SendAsync<NotificationFeedResponse>(
            HttpMethod.Post,
            "api/milanor/notifications/read",
            new MarkNotificationsReadRequest(ids),
            idempotencyKey: null,
            requiresSession: true,
            ct);

    /// <summary>
    /// The anonymous empty object serializes to "{}", so this POST always carries a JSON body
    /// rather than none.
    /// </summary>
    public Task<NotificationFeedResponse> MarkAllNotificationsReadAsync(CancellationToken ct)
        => SendAsync<NotificationFeedResponse>(
            HttpMethod.Post,
            "api/milanor/notifications/read-all",
            new { },
            idempotencyKey: null,
            requiresSession: true,
            ct);

    /// <summary>
    /// The HttpClient's BaseAddress and Timeout are overwritten. HttpClient refuses such changes
    /// once it has sent a request, so a client passed in must still be unused.
    /// </summary>
    public MilanorApiClient(string baseUrl, HttpClient? httpClient = null)
    {
        // Rejects null, empty and whitespace-only URLs before anything else is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        _httpClient = httpClient ?? new HttpClient();
        // The base URL must end in a slash. Relative paths such as "health" are resolved against
        // it, and resolution would otherwise replace the last path segment of the base.
        _httpClient.BaseAddress = new Uri(NormalizeBaseUrl(baseUrl));
        // The 90 seconds cover the whole call, including uploads sent as base64 JSON. On timeout
        // HttpClient throws TaskCanceledException, not MilanorApiException.
        _httpClient.Timeout = TimeSpan.FromSeconds(90);
    }

    public string? ActorId { get; private set; }
    /// <summary>
    /// Raised synchronously by SendAsync or SendEmptyAsync when a call that requires a session gets
    /// 401, before the exception reaches the caller. The session fields are left as they were, so a
    /// handler that wants them gone calls ClearSession itself.
    /// </summary>
    public event EventHandler? SessionInvalidated;
    public string? Role { get; private set; }
    /// <summary>
    /// SendAsync only checks that this is non-blank. Any non-blank value is sent as the bearer
    /// token, whether or not ExpiresAt has passed.
    /// </summary>
    public string? AccessToken { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }

    /// <summary>
    /// A session counts as live only when more than one minute remains. For example, with 45
    /// seconds left before ExpiresAt this returns false, even though SendAsync would still send the
    /// token.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(AccessToken) && ExpiresAt.HasValue && ExpiresAt.Value > DateTimeOffset.UtcNow.AddMinutes(1);
    /// <summary>
    /// Always ends in "/" because the constructor sets BaseAddress from NormalizeBaseUrl.
    /// </summary>
    public string BaseUrl => _httpClient.BaseAddress?.ToString() ?? string.Empty;

    public static string NormalizeBaseUrl(string baseUrl)
    {
        // TrimEnd removes every trailing slash, and exactly one is then added back. A value ending
        // in "base//" becomes one ending in "base/", and one ending in "base" gains the slash.
        var value = baseUrl.Trim().TrimEnd('/');
        return value + "/";
    }

    /// <summary>
    /// Copies all four session fields from the login reply. Nothing is validated beyond the null
    /// check.
    /// </summary>
    public void ApplySession(LoginResponse login)
    {
        ArgumentNullException.ThrowIfNull(login);
        ActorId = login.ActorId;
        Role = login.Role;
        AccessToken = login.AccessToken;
        ExpiresAt = login.ExpiresAt;
    }

    /// <summary>
    /// Has no null check, and role defaults to null. A caller restoring a stored session therefore
    /// drops the role unless it passes one.
    /// </summary>
    public void ApplySession(string actorId, string accessToken, DateTimeOffset expiresAt, string? role = null)
    {
        ActorId = actorId;
        AccessToken = accessToken;
        ExpiresAt = expiresAt;
        Role = role;
    }

    /// <summary>
    /// Clears local state only. No request is sent and SessionInvalidated is not raised.
    /// </summary>
    public void ClearSession()
    {
        ActorId = null;
        Role = null;
        AccessToken = null;
        ExpiresAt = null;
    }

    /// <summary>
    /// The session is applied only after SendAsync returns. A failed login throws first and leaves
    /// any previous session in place.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string actorId, string password, CancellationToken cancellationToken)
    {
        var login = await SendAsync<LoginResponse>(
            HttpMethod.Post,
            "api/milanor/auth/login",
            new LoginRequest(actorId, password),
            idempotencyKey: null,
            requiresSession: false,
            cancellationToken).ConfigureAwait(false);
        ApplySession(login);
        return login;
    }

    /// <summary>
    /// Follows the same order as LoginAsync: the new account's session replaces the current one
    /// only on success.
    /// </summary>
    public async Task<LoginResponse> RegisterAsync(string actorId, string password, CancellationToken cancellationToken)
    {
        var login = await SendAsync<LoginResponse>(
            HttpMethod.Post,
            "api/milanor/auth/register",
            new RegisterRequest(actorId, password),
            idempotencyKey: null,
            requiresSession: false,
            cancellationToken).ConfigureAwait(false);
        ApplySession(login);
        return login;
    }

    public Task<AssistantIntentResponse> RouteIntentAsync(AssistantIntentRequest request, CancellationToken cancellationToken)
        => SendAsync<AssistantIntentResponse>(
            HttpMethod.Post,
            "api/milanor/assistant/intent",
            request,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    public Task<TaskIntakeResponse> IntakeAsync(TaskIntakeRequest request, CancellationToken cancellationToken)
        => SendAsync<TaskIntakeResponse>(
            HttpMethod.Post,
            "api/milanor/assistant/intake",
            request,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    public Task<SupplierAssistantResponse> SupplierAssistantAsync(SupplierAssistantRequest request, CancellationToken cancellationToken)
        => SendAsync<SupplierAssistantResponse>(
            HttpMethod.Post,
            "api/milanor/assistant/supplier",
            request,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// The caller supplies the Idempotency-Key. A blank key sends no header, and a retry with the
    /// same key repeats the same logical request.
    /// </summary>
    public Task<TaskPublicationResponse> PrepareTaskAsync(PrepareTaskRequest request, string idempotencyKey, CancellationToken cancellationToken)
        => SendAsync<TaskPublicationResponse>(
            HttpMethod.Post,
            "api/milanor/assistant/prepare-task",
            request,
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// Awaited because Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;, while the list itself converts implicitly once it has
    /// been awaited.
    /// </summary>
    public async Task<IReadOnlyList<TaskResponse>> ListMineAsync(CancellationToken cancellationToken)
    {
        return await SendAsync<List<TaskResponse>>(
            HttpMethod.Get,
            "api/milanor/tasks/mine",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TaskResponse>> ListAvailableAsync(CancellationToken cancellationToken)
    {
        return await SendAsync<List<TaskResponse>>(
            HttpMethod.Get,
            "api/milanor/tasks/available",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken).ConfigureAwait(false);
    }

    public Task<TaskSearchResponse> SearchTasksAsync(TaskSearchRequest request, CancellationToken cancellationToken)
        => SendAsync<TaskSearchResponse>(
            HttpMethod.Post,
            "api/milanor/tasks/search",
            request,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// The D format puts the hyphenated 32-digit form of the Guid into the path.
    /// </summary>
    public Task<TaskResponse> GetTaskAsync(Guid taskId, CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Get,
            $"api/milanor/tasks/{taskId:D}",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    public Task<TaskResponse> GetCandidateTaskAsync(Guid taskId, CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Get,
            $"api/milanor/tasks/{taskId:D}/candidate",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// The actor travels in the body while the task id is in the route. The key lets the same claim
    /// be retried.
    /// </summary>
    public Task<TaskResponse> ClaimAsync(Guid taskId, string actorId, string idempotencyKey, CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/claim",
            new ClaimTaskRequest(actorId),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// This overload posts to api/milanor/tasks/.../submission; the overload with artifacts posts
    /// to the desktop route instead.
    /// </summary>
    public Task<TaskResponse> SubmitDeliveryAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        string content,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/submission",
            new SubmitDeliveryRequest(actorId, assignmentId, content),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// submissionNumber and expectedRevision go in the body together with the assignment, so the
    /// reply can refer to one exact submission and revision.
    /// </summary>
    public Task<TaskResponse> AcceptAsync(
        Guid taskId,
        Guid assignmentId,
        int submissionNumber,
        int expectedRevision,
        string actorId,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/acceptance",
            new AcceptTaskRequest(actorId, assignmentId, submissionNumber, expectedRevision),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// note and quantity are passed through as given, including null.
    /// </summary>
    public Task<TaskResponse> RequestAssignmentAsync(
        Guid taskId,
        string actorId,
        string? note,
        decimal? quantity,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/assignments",
            new RequestAssignmentRequest(actorId, note, quantity),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    public Task<TaskResponse> ApproveAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/assignments/{assignmentId:D}/approve",
            new ApproveAssignmentRequest(actorId),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    public Task<TaskResponse> RejectAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        string reason,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/assignments/{assignmentId:D}/reject",
            new RejectAssignmentRequest(actorId, reason),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    public Task<TaskResponse> ReleaseAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        string reason,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/assignments/{assignmentId:D}/release",
            new ReleaseAssignmentRequest(actorId, reason),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    public Task<TaskResponse> PickWinnerAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/assignments/{assignmentId:D}/pick",
            new PickWinnerRequest(actorId),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// stageKey is escaped as a single path segment, so a key containing "/" stays within its
    /// segment.
    /// </summary>
    public Task<TaskResponse> ReleaseRewardStageAsync(
        Guid taskId,
        Guid assignmentId,
        string stageKey,
        string actorId,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/assignments/{assignmentId:D}/reward-stages/{Uri.EscapeDataString(stageKey)}/release",
            new ReleaseRewardStageRequest(actorId),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// The dispute id travels only in the body. The route names just the task.
    /// </summary>
    public Task<TaskResponse> RespondToDisputeAsync(
        Guid taskId,
        Guid disputeId,
        string actorId,
        string statement,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/dispute/respond",
            new RespondToDisputeRequest(actorId, statement, disputeId),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// The assignment id travels only in the body. The route names just the task.
    /// </summary>
    public Task<TaskResponse> SettleRewardAsync(
        Guid taskId,
        Guid assignmentId,
        string actorId,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => SendAsync<TaskResponse>(
            HttpMethod.Post,
            $"api/milanor/tasks/{taskId:D}/settlement",
            new SettleRewardRequest(actorId, assignmentId),
            idempotencyKey,
            requiresSession: true,
            cancellationToken);

    public Task<UserProfileResponse> GetProfileAsync(string actorId, CancellationToken cancellationToken)
        => SendAsync<UserProfileResponse>(
            HttpMethod.Get,
            $"api/milanor/users/{Uri.EscapeDataString(actorId)}",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    public Task<UserBusinessMemoryResponse> GetBusinessMemoryAsync(CancellationToken cancellationToken)
        => SendAsync<UserBusinessMemoryResponse>(
            HttpMethod.Get,
            "api/milanor/me/business-memory",
            body: null,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// Uses PUT with no Idempotency-Key.
    /// </summary>
    public Task<UserBusinessMemoryResponse> UpdateBusinessMemoryAsync(
        UpdateUserBusinessMemoryRequest request,
        CancellationToken cancellationToken)
        => SendAsync<UserBusinessMemoryResponse>(
            HttpMethod.Put,
            "api/milanor/me/business-memory",
            request,
            idempotencyKey: null,
            requiresSession: true,
            cancellationToken);

    /// <summary>
    /// Shared path for every JSON call. It checks disposal, checks for a token when the call
    /// requires a session, builds the request with headers, sends it, maps failures, and
    /// deserializes the reply into T.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? idempotencyKey, bool requiresSession, CancellationToken cancellationToken)
    {
        // Runs before the session check, so a disposed client throws ObjectDisposedException even
        // for calls that need no session.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Fails locally, with no request sent, as status 401 and code "not_authenticated". This
        // local refusal does not raise SessionInvalidated.
        if (requiresSession && string.IsNullOrWhiteSpace(AccessToken))
            throw new MilanorApiException("尚未登录共工服务。", 401, "not_authenticated");

        // The request is disposed once the call ends, which also disposes the JSON content
        // attached below.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // A new id is generated on every call, so a caller's retry gets a fresh request id while
        // the Idempotency-Key stays the same.
        request.Headers.Add("X-Request-Id", Guid.NewGuid().ToString("N"));
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        // Applied whenever a token is held, including for calls with requiresSession false such as
        // login and health.
        if (!string.IsNullOrWhiteSpace(AccessToken))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only calls that require a session raise the event. A 401 from login, for example, is
            // a plain failure and does not signal that the session ended.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && requiresSession)
                SessionInvalidated?.Invoke(this, EventArgs.Empty);
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
        // A 204 counts as an error here even though it is a success status. Endpoints that answer
        // 204 have to go through SendEmptyAsync.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            throw new MilanorApiException("共工服务返回了空响应。", (int)response.StatusCode);
        // A literal JSON null body gives null for reference types, which is rejected below. For a
        // struct T such as JsonElement the ?? never fires, so a null body comes back as an element
        // of kind Null. An empty 200 body makes the deserializer throw JsonException, not
        // MilanorApiException.
        var value = await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false);
        return value ?? throw new MilanorApiException("共工服务返回了空响应。", (int)response.StatusCode);
    }

    /// <summary>
    /// Same request setup and failure mapping as SendAsync, but any 2xx reply, 204 included, counts
    /// as success and its body is never read.
    /// </summary>
    private async Task SendEmptyAsync(HttpMethod method, string path, object? body, string? idempotencyKey, bool requiresSession, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (requiresSession && string.IsNullOrWhiteSpace(AccessToken))
            throw new MilanorApiException("尚未登录共工服务。", 401, "not_authenticated");

        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Add("X-Request-Id", Guid.NewGuid().ToString("N"));
        // A blank operation id sends no Idempotency-Key, as in SendAsync.
        if (!string.IsNullOrWhiteSpace(idempotencyKey)) request.Headers.Add("Idempotency-Key", idempotencyKey);
        if (!string.IsNullOrWhiteSpace(AccessToken)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Same rule as SendAsync: only session calls turn a 401 into SessionInvalidated.
            if (requiresSession && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                SessionInvalidated?.Invoke(this, EventArgs.Empty);
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns a failed response into MilanorApiException. The body is read as text once. A JSON
    /// object supplies code and message, and plain text becomes the message. Only when no message
    /// is found does the status table apply.
    /// </summary>
    private static async Task<MilanorApiException> CreateExceptionAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Captured before the body is read so that both the message table and the exception carry
        // the numeric status.
        var status = (int)response.StatusCode;
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? code = null;
        string? message = null;
        // An empty or whitespace-only body skips parsing, so code stays null and the message comes
        // from the status table.
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                // A JSON array or string parses without error but is not an object, so code and
                // message stay null and the status table applies.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    code = ReadString(root, "code");
                    // "message" is tried first, then "detail", then "title", and the first one
                    // present wins. A body with {"title":"x"} alone yields "x".
                    message = ReadString(root, "message") ?? ReadString(root, "detail") ?? ReadString(root, "title");
                }
            }
            catch (JsonException)
            {
                // Text that is not JSON becomes the message, cut to its first 300 characters. A
                // 1,200-character error page keeps only its opening 300. code stays null in this
                // case.
                message = raw.Length > 300 ? raw[..300] : raw;
            }
        }
        // Used only when no message was found. Statuses not listed fall back to a generic text
        // that includes the number, for example 502.
        message ??= response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "登录状态已失效，请重新登录。",
            System.Net.HttpStatusCode.Forbidden => "当前身份没有执行这个操作的权限。",
            System.Net.HttpStatusCode.NotFound => "没有找到对应的业务数据。",
            System.Net.HttpStatusCode.BadRequest => "提交内容不完整或格式无效，请核对后重试。",
            System.Net.HttpStatusCode.Conflict => "任务或资料已发生变化，请刷新并重新确认。",
            System.Net.HttpStatusCode.TooManyRequests => "操作过于频繁或本轮预算已用完，请稍后重试。",
            System.Net.HttpStatusCode.ServiceUnavailable => "业务或模型服务暂不可用，请稍后重试。",
            System.Net.HttpStatusCode.GatewayTimeout => "服务响应超时，请先查询操作结果，再重试相同操作。",
            _ => $"共工服务请求失败（{status}）。"
        };
        return new MilanorApiException(message, status, code);
    }

    /// <summary>
    /// Property names match case-insensitively and the first match wins, so "Message" is found for
    /// "message". A non-string value returns its JSON text: {"code": 42} gives "42".
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.ToString();
        }
        return null;
    }

    /// <summary>
    /// Safe to call more than once. The flag makes later calls return at once without disposing the
    /// HttpClient again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
    }

    /// <summary>
    /// Prefixes every path with the operations route and always requires a session.
    /// </summary>
    private Task<T> OpsGetAsync<T>(string path, CancellationToken ct)
        => SendAsync<T>(HttpMethod.Get, $"api/milanor/operations/{path}", body: null, idempotencyKey: null, requiresSession: true, ct);

    /// <summary>
    /// operationId becomes the Idempotency-Key on every operations POST.
    /// </summary>
    private Task<T> OpsPostAsync<T>(string path, object body, string operationId, CancellationToken ct)
        => SendAsync<T>(HttpMethod.Post, $"api/milanor/operations/{path}", body, operationId, requiresSession: true, ct);

    // ---- 运营中心 ----
    public Task<OperationsAccessResponse> GetOperationsAccessAsync(CancellationToken ct)
        => OpsGetAsync<OperationsAccessResponse>("access", ct);
    public Task<OperationsOverviewResponse> GetOperationsOverviewAsync(CancellationToken ct)
        => OpsGetAsync<OperationsOverviewResponse>("overview", ct);
    /// <summary>
    /// A null status becomes an empty query value, "tasks?status=".
    /// </summary>
    public Task<List<OperationsTaskResponse>> GetOperationsTasksAsync(string status, CancellationToken ct)
        => OpsGetAsync<List<OperationsTaskResponse>>($"tasks?status={Uri.EscapeDataString(status ?? "")}", ct);
    /// <summary>
    /// Without a task id the query string is left out entirely rather than sent empty.
    /// </summary>
    public Task<List<AuditResponse>> GetOperationsAuditAsync(Guid? taskId, CancellationToken ct)
        => OpsGetAsync<List<AuditResponse>>("audit" + (taskId is null ? "" : $"?taskId={taskId:D}"), ct);
    /// <summary>
    /// Interpolating the bool writes "True" or "False", so the query reads
    /// "outbox?includeProcessed=True".
    /// </summary>
    public Task<List<OutboxResponse>> GetOperationsOutboxAsync(bool includeProcessed, CancellationToken ct)
        => OpsGetAsync<List<OutboxResponse>>($"outbox?includeProcessed={includeProcessed}", ct);
    public Task<List<ActorSummaryResponse>> GetOperationsActorsAsync(CancellationToken ct)
        => OpsGetAsync<List<ActorSummaryResponse>>("actors", ct);
    public Task<ActorSummaryResponse> GetOperationsActorAsync(string actor, CancellationToken ct)
        => OpsGetAsync<ActorSummaryResponse>($"actors/{Uri.EscapeDataString(actor)}", ct);
    public Task<ActorResponse> CreateActorAsync(CreateActorRequest request, string operationId, CancellationToken ct)
        => OpsPostAsync<ActorResponse>("actors", request, operationId, ct);
    /// <summary>
    /// Calls SendAsync directly because OpsPostAsync can only POST and this route uses PATCH.
    /// </summary>
    public Task<ActorSummaryResponse> UpdateActorAsync(string actor, UpdateActorRequest request, string operationId, CancellationToken ct)
        => SendAsync<ActorSummaryResponse>(HttpMethod.Patch, $"api/milanor/operations/actors/{Uri.EscapeDataString(actor)}", request, operationId, true, ct);
    /// <summary>
    /// Goes through SendEmptyAsync with no body, so a 204 reply counts as success.
    /// </summary>
    public Task DeleteActorAsync(string actor, string operationId, CancellationToken ct)
        => SendEmptyAsync(HttpMethod.Delete, $"api/milanor/operations/actors/{Uri.EscapeDataString(actor)}", null, operationId, true, ct);
    /// <summary>
    /// The new password travels in the JSON body, and the reply body is ignored.
    /// </summary>
    public Task ResetActorPasswordAsync(string actor, string password, string operationId, CancellationToken ct)
        => SendEmptyAsync(HttpMethod.Post, $"api/milanor/operations/actors/{Uri.EscapeDataString(actor)}/password", new ResetActorPasswordRequest(password), operationId, true, ct);
    public Task<List<ActorPermissionResponse>> GetActorPermissionsAsync(string actor, CancellationToken ct)
        => OpsGetAsync<List<ActorPermissionResponse>>($"actors/{Uri.EscapeDataString(actor)}/permissions", ct);
    /// <summary>
    /// One call either grants or revokes, depending on granted. The permission name goes in the
    /// body.
    /// </summary>
    public Task<ActorPermissionResponse> SetActorPermissionAsync(string actor, string permission, bool granted, string operationId, CancellationToken ct)
        => OpsPostAsync<ActorPermissionResponse>($"actors/{Uri.EscapeDataString(actor)}/permissions", new GrantPermissionRequest(permission, granted), operationId, ct);
    public Task<List<WithdrawalResponse>> GetOperationsWithdrawalsAsync(CancellationToken ct)
        => OpsGetAsync<List<WithdrawalResponse>>("withdrawals", ct);
    public Task<WithdrawalPolicyConfigurationResponse> GetWithdrawalPolicyConfigurationAsync(CancellationToken ct)
        => OpsGetAsync<WithdrawalPolicyConfigurationResponse>("withdrawal-rules", ct);
    /// <summary>
    /// Uses PUT through SendAsync directly, with operationId as the key.
    /// </summary>
    public Task<WithdrawalPolicyConfigurationResponse> UpdateWithdrawalPolicyConfigurationAsync(
        UpdateWithdrawalPolicyConfigurationRequest request, string operationId, CancellationToken ct)
        => SendAsync<WithdrawalPolicyConfigurationResponse>(HttpMethod.Put, "api/milanor/operations/withdrawal-rules", request, operationId, true, ct);
    public Task<WithdrawalResponse> ReviewWithdrawalAsync(Guid id, WithdrawalReviewRequest request, string operationId, CancellationToken ct)
        => OpsPostAsync<WithdrawalResponse>($"withdrawals/{id:D}/review", request, operationId, ct);
    public Task<List<HumanActionRequestResponse>> GetHumanActionsAsync(string status, CancellationToken ct)
        => OpsGetAsync<List<HumanActionRequestResponse>>($"human-actions?status={Uri.EscapeDataString(status ?? "")}", ct);
    public Task<HumanActionRequestResponse> ResolveHumanActionAsync(Guid id, ResolveHumanActionRequest request, string operationId, CancellationToken ct)
        => OpsPostAsync<HumanActionRequestResponse>($"human-actions/{id:D}/resolve", request, operationId, ct);
    /// <summary>
    /// The task id appears both in the route and in the request body.
    /// </summary>
    public Task<OperationsTaskReviewResponse> ReviewOperationsTaskAsync(Guid id, string focus, string operationId, CancellationToken ct)
        => OpsPostAsync<OperationsTaskReviewResponse>($"automation/tasks/{id:D}/review", new OperationsTaskReviewRequest(id, focus), operationId, ct);
    /// <summary>
    /// The empty anonymous object sends "{}" as the body.
    /// </summary>
    public Task<QualityPrecheckResponse> OperationsPrecheckAsync(Guid id, string operationId, CancellationToken ct)
        => OpsPostAsync<QualityPrecheckResponse>($"automation/tasks/{id:D}/precheck", new { }, operationId, ct);
    public Task<AgentRunResponse> QueueOperationsReviewAsync(Guid id, string operationId, CancellationToken ct)
        => OpsPostAsync<AgentRunResponse>($"automation/tasks/{id:D}/queue-review", new { }, operationId, ct);
    public Task<AgentRunResponse> QueueOperationsPrecheckAsync(Guid id, string operationId, CancellationToken ct)
        => OpsPostAsync<AgentRunResponse>($"automation/tasks/{id:D}/queue-precheck", new { }, operationId, ct);
    public Task<AgentUsageSummaryResponse> GetAgentUsageSummaryAsync(CancellationToken ct)
        => OpsGetAsync<AgentUsageSummaryResponse>("agent-usage/summary", ct);
    /// <summary>
    /// A null actor becomes an empty actorId value. The bool is written as "True" or "False", so a
    /// trace reads "actorId=&amp;onlyUnassigned=False&amp;limit=50".
    /// </summary>
    public Task<List<AgentRunDetailResponse>> GetAgentUsageRunsAsync(string? actor, bool onlyUnassigned, int limit, CancellationToken ct)
        => OpsGetAsync<List<AgentRunDetailResponse>>($"agent-usage/runs?actorId={Uri.EscapeDataString(actor ?? "")}&onlyUnassigned={onlyUnassigned}&limit={limit}", ct);
    public Task<BusinessAgentConfigurationResponse> GetBusinessAgentConfigurationAsync(CancellationToken ct)
        => OpsGetAsync<BusinessAgentConfigurationResponse>("business-agent/configuration", ct);
    public Task<BusinessAgentConfigurationResponse> SaveBusinessAgentConfigurationAsync(
        BusinessAgentConfigurationRequest request,
        string operationId,
        CancellationToken ct)
        => SendAsync<BusinessAgentConfigurationResponse>(
            HttpMethod.Put,
            "api/milanor/operations/business-agent/configuration",
            request,
            operationId,
            true,
            ct);

    /// <summary>
    /// Reads the non-operations template route and returns a List.
    /// </summary>
    public Task<List<TaskTemplateResponse>> GetPublishedTaskTemplatesAsync(CancellationToken ct)
        => SendAsync<List<TaskTemplateResponse>>(HttpMethod.Get, "api/milanor/task-templates", null, null, true, ct);
    /// <summary>
    /// Creation goes under the operations prefix, while reading uses the public template route.
    /// </summary>
    public Task<TaskTemplateResponse> CreateTaskTemplateAsync(TaskTemplateUpsertRequest request, string operationId, CancellationToken ct)
        => OpsPostAsync<TaskTemplateResponse>("task-templates", request, operationId, ct);

    // ---- 系统消息 ----
    public Task<List<SystemMessageResponse>> GetSystemMessagesAsync(CancellationToken ct)
        => OpsGetAsync<List<SystemMessageResponse>>("system-messages", ct);
    public Task<SystemMessageResponse> CreateSystemMessageAsync(CreateSystemMessageRequest request, string operationId, CancellationToken ct)
        => OpsPostAsync<SystemMessageResponse>("system-messages", request, operationId, ct);
    /// <summary>
    /// Reply body ignored, so the service may answer 204.
    /// </summary>
    public Task DeactivateSystemMessageAsync(Guid id, string operationId, CancellationToken ct)
        => SendEmptyAsync(HttpMethod.Post, $"api/milanor/operations/system-messages/{id:D}/deactivate", new { }, operationId, true, ct);

    // ---- 平台奖励规则 ----
    public Task<List<PlatformRewardRuleResponse>> GetPlatformRewardRulesAsync(CancellationToken ct)
        => OpsGetAsync<List<PlatformRewardRuleResponse>>("platform-rewards", ct);
    public Task<PlatformRewardRuleResponse> SavePlatformRewardRuleAsync(UpsertPlatformRewardRuleRequest request, string operationId, CancellationToken ct)
        => OpsPostAsync<PlatformRewardRuleResponse>("platform-rewards", request, operationId, ct);
    /// <summary>
    /// The enabled flag travels in the body. The rule id is in the route.
    /// </summary>
    public Task<PlatformRewardRuleResponse> SetPlatformRewardEnabledAsync(Guid id, bool enabled, string operationId, CancellationToken ct)
        => OpsPostAsync<PlatformRewardRuleResponse>($"platform-rewards/{id:D}/enabled", new SetPlatformRewardRuleEnabledRequest(enabled), operationId, ct);
    /// <summary>
    /// Null filters become empty query values, for example
    /// "eventType=&amp;actorId=&amp;page=1&amp;pageSize=20".
    /// </summary>
    public Task<PlatformRewardGrantPageResponse> GetPlatformRewardGrantsAsync(string? eventType, string? actorId, int page, int pageSize, CancellationToken ct)
        => OpsGetAsync<PlatformRewardGrantPageResponse>(
            $"platform-rewards/grants?eventType={Uri.EscapeDataString(eventType ?? "")}&actorId={Uri.EscapeDataString(actorId ?? "")}&page={page}&pageSize={pageSize}", ct);
    // ---- 运营端任务详情（详情页裁决所需动作）----
    private Task<TaskResponse> OpsTaskCommandAsync(Guid id, string action, object request, string operationId, CancellationToken ct)
        => SendAsync<TaskResponse>(HttpMethod.Post, $"api/milanor/tasks/{id:D}/{action}", request, operationId, true, ct);
    /// <summary>
    /// These task decisions go to api/milanor/tasks, not the operations prefix, and take the actor
    /// from ActorId. The ! does no runtime check, and the request object is built before SendAsync
    /// checks the token, so call these only after a session is applied.
    /// </summary>
    public Task<TaskResponse> OpsApproveReviewAsync(Guid id, string? reason, string operationId, CancellationToken ct)
        => OpsTaskCommandAsync(id, "review/approve", new ReviewDecisionRequest(ActorId!, reason), operationId, ct);
    public Task<TaskResponse> OpsRejectReviewAsync(Guid id, string? reason, string operationId, CancellationToken ct)
        => OpsTaskCommandAsync(id, "review/reject", new ReviewDecisionRequest(ActorId!, reason), operationId, ct);
    public Task<TaskResponse> OpsCloseTaskAsync(Guid id, string operationId, CancellationToken ct)
        => OpsTaskCommandAsync(id, "close", new CloseTaskRequest(ActorId!), operationId, ct);
    /// <summary>
    /// The dispute id travels in the body alongside the resolution and the acceptDelivery choice.
    /// </summary>
    public Task<TaskResponse> OpsResolveDisputeAsync(Guid id, Guid disputeId, string resolution, bool acceptDelivery, string operationId, CancellationToken ct)
        => OpsTaskCommandAsync(id, "dispute/resolve", new ResolveDisputeRequest(ActorId!, resolution, acceptDelivery, disputeId), operationId, ct);
    /// <summary>
    /// Notes may be null and are passed as given.
    /// </summary>
    public Task<TaskResponse> OpsManualPrecheckAsync(Guid id, Guid assignmentId, string? notes, string operationId, CancellationToken ct)
        => OpsTaskCommandAsync(id, "precheck", new PrecheckTaskRequest(ActorId!, assignmentId, notes), operationId, ct);

    /// <summary>
    /// Needs no session. The challenge is sent in the body.
    /// </summary>
    public Task<SynetraDesktopSessionResponse> BeginSynetraDesktopLoginAsync(string challenge, CancellationToken ct)
        => SendAsync<SynetraDesktopSessionResponse>(HttpMethod.Post, "api/milanor/auth/synetra/desktop/session", new SynetraDesktopSessionRequest(challenge), null, requiresSession: false, ct);

    /// <summary>
    /// Returns the login without applying it, so HasSession and the bearer header stay unchanged
    /// until the caller passes the result to ApplySession.
    /// </summary>
    public Task<LoginResponse> RedeemSynetraDesktopLoginAsync(SynetraDesktopRedeemRequest request, CancellationToken ct)
        => SendAsync<LoginResponse>(HttpMethod.Post, "api/milanor/auth/synetra/desktop/redeem", request, null, requiresSession: false, ct);

    /// <summary>
    /// The path is used as given, relative to the base address, with no prefix added. The reply
    /// comes back as an untyped JsonElement, and a session is required.
    /// </summary>
    public Task<JsonElement> InvokeBusinessAsync(HttpMethod method, string path, object? body, string? operationId, CancellationToken ct)
        => SendAsync<JsonElement>(method, path, body, operationId, true, ct);

    /// <summary>
    /// The anonymous object sends runId and purpose as the body. Any 2xx reply counts as success.
    /// </summary>
    internal Task CloseInferenceRunAsync(string runId, string purpose, CancellationToken ct)
        => SendEmptyAsync(HttpMethod.Post, "api/milanor/desktop/inference/runs/close", new { runId, purpose }, null, requiresSession: true, ct);

    /// <summary>
    /// Same route as GetPublishedTaskTemplatesAsync, but this one returns the list typed as
    /// IReadOnlyList.
    /// </summary>
    public Task<IReadOnlyList<TaskTemplateResponse>> GetTaskTemplatesAsync(CancellationToken ct)
        => SendAsync<IReadOnlyList<TaskTemplateResponse>>(HttpMethod.Get, "api/milanor/task-templates", null, null, true, ct);

    /// <summary>
    /// The assignment id in the route is read from the request, so the route and the body always
    /// name the same assignment.
    /// </summary>
    public Task<TaskResponse> ConfirmEngagementAsync(Guid taskId, ConfirmEngagementRequest request, string operationId, CancellationToken ct)
        => SendAsync<TaskResponse>(HttpMethod.Post, $"api/milanor/tasks/{taskId:D}/assignments/{request.AssignmentId:D}/confirm-engagement", request, operationId, true, ct);
    /// <summary>
    /// Only the listed commands are accepted, compared case-sensitively, so "Acceptance" is refused
    /// before any request is sent. "acceptance" and "submission" go to the desktop route, for
    /// example api/milanor/desktop/tasks/{id}/submission. All other commands go under
    /// api/milanor/tasks.
    /// </summary>
    public Task<TaskResponse> ExecuteTaskCommandAsync(Guid taskId, string command, object body, string operationId, CancellationToken ct)
    {
        // Built on every call. The list decides which sub-routes a caller may reach through this
        // generic method.
        string[] permitted = ["update", "cancel", "close", "submission", "acceptance", "dispute", "dispute/respond", "dispute/resolve", "precheck", "settlement", "rework", "assignment"];
        // The method is not async, so an unknown command throws ArgumentException directly at the
        // call site instead of inside the returned task.
        if (!permitted.Contains(command, StringComparer.Ordinal)) throw new ArgumentException("未声明的任务命令。", nameof(command));
        var prefix = command is "acceptance" or "submission" ? "api/milanor/desktop/tasks" : "api/milanor/tasks";
        return SendAsync<TaskResponse>(HttpMethod.Post, $"{prefix}/{taskId:D}/{command}", body, operationId, true, ct);
    }

    /// <summary>
    /// This overload sends artifacts and quantity and posts to the desktop submission route.
    /// operationId becomes the Idempotency-Key.
    /// </summary>
    public Task<TaskResponse> SubmitDeliveryAsync(Guid taskId, string actorId, Guid assignmentId, string content, IReadOnlyList<DeliveryArtifactRequest> artifacts, decimal? quantity, string operationId, CancellationToken ct)
        => SendAsync<TaskResponse>(HttpMethod.Post, $"api/milanor/desktop/tasks/{taskId:D}/submission", new SubmitDeliveryRequest(actorId, assignmentId, content, artifacts, quantity), operationId, true, ct);

    // 委托验收必须面对支持共工 ADR 版本化提交契约的服务。此检查只作卫生预检，不能证明其责任模型。
    public async Task EnsureDelegatedDeliverySupportedAsync(CancellationToken ct)
    {
        // Returns normally only when the probe yields a JSON object whose "supported" property is
        // the literal true. Any other shape, a "supported": false, or a missing property falls
        // through to the throw below.
        try { var probe = await InvokeBusinessAsync(HttpMethod.Get, "api/milanor/desktop/delegated-delivery", null, null, ct); if (probe.ValueKind == JsonValueKind.Object && probe.TryGetProperty("supported", out var supported) && supported.ValueKind == JsonValueKind.True) return; }
        catch (MilanorApiException ex) when (IsMissingDelegatedDeliveryRoute(ex)) { }
        catch (JsonException) { }
        // Also reached after a 404 or 405 without a code, or after an unreadable JSON body. Other
        // failures, such as 401, 500, a 204 reply or cancellation, propagate unchanged instead.
        throw DelegatedDeliveryUnavailable();
    }

    /// <summary>
    /// A 404 or 405 without a code becomes InvalidOperationException. A 404 whose JSON carries a
    /// code still surfaces as MilanorApiException.
    /// </summary>
    public async Task<TaskResponse> SubmitDelegatedDeliveryAsync(Guid taskId, SubmitDeliveryRequest request, string operationId, CancellationToken ct)
    {
        try
        {
            // 不做空运行或猜测任何兼容端点。
            return await SendAsync<TaskResponse>(HttpMethod.Post, $"api/milanor/desktop/tasks/{taskId:D}/delegated-submission", request, operationId, true, ct);
        }
        catch (MilanorApiException ex) when (IsMissingDelegatedDeliveryRoute(ex))
        {
            throw DelegatedDeliveryUnavailable();
        }
    }

    /// <summary>
    /// Code is set only when the error body was a JSON object with a "code" property, so this
    /// matches route-level refusals with empty or plain-text bodies. A 404 carrying {"code":"x"}
    /// does not match.
    /// </summary>
    private static bool IsMissingDelegatedDeliveryRoute(MilanorApiException exception)
        => exception.StatusCode is 404 or 405 && string.IsNullOrEmpty(exception.Code);

    private static InvalidOperationException DelegatedDeliveryUnavailable()
        => new("当前共工服务尚未支持委托成果的版本校验。请保留本机草稿，待服务更新后再提交。");

    /// <summary>
    /// Takes the actor from ActorId, so a session must already be applied. Posts to the desktop
    /// acceptance route.
    /// </summary>
    public Task<TaskResponse> AcceptReviewedAsync(Guid taskId, Guid assignmentId, int submissionNumber, int revision, string operationId, CancellationToken ct)
        => SendAsync<TaskResponse>(HttpMethod.Post, $"api/milanor/desktop/tasks/{taskId:D}/acceptance", new AcceptTaskRequest(ActorId!, assignmentId, submissionNumber, revision), operationId, true, ct);
    /// <summary>
    /// Untyped variant of ValidateDraftAsync on the same route. It sends no Idempotency-Key.
    /// </summary>
    public Task<JsonElement> ValidateTaskDraftAsync(object draft, CancellationToken ct) => InvokeBusinessAsync(HttpMethod.Post, "api/milanor/desktop/task-drafts/validate", draft, null, ct);
    /// <summary>
    /// Untyped variant of PublishDraftAsync on the same route, keyed by operationId.
    /// </summary>
    public Task<JsonElement> PublishTaskDraftAsync(object draft, string operationId, CancellationToken ct) => InvokeBusinessAsync(HttpMethod.Post, "api/milanor/desktop/task-drafts/publish", draft, operationId, ct);

    /// <summary>
    /// The whole file is base64-encoded into the JSON body, which grows it by a third: 3,000,000
    /// bytes become 4,000,000 characters, all held in memory at once.
    /// </summary>
    public Task<JsonElement> UploadDeliveryArtifactAsync(Guid taskId, Guid assignmentId, string fileName, string contentType, byte[] content, string operationId, CancellationToken ct)
        => InvokeBusinessAsync(HttpMethod.Post, $"api/milanor/desktop/tasks/{taskId:D}/artifacts", new UploadDeliveryArtifactRequest(assignmentId, fileName, Convert.ToBase64String(content), contentType), operationId, ct);


    /// <summary>
    /// No Idempotency-Key, since validation is sent with null as the key.
    /// </summary>
    public Task<TaskDraftValidationResponse> ValidateDraftAsync(TaskDraftRequest draft, CancellationToken ct)
        => SendAsync<TaskDraftValidationResponse>(
            HttpMethod.Post,
            "api/milanor/desktop/task-drafts/validate",
            draft,
            null,
            true,
            ct);

    public Task<PublishTaskDraftResponse> PublishDraftAsync(PublishTaskDraftRequest draft, string operationId, CancellationToken ct)
        => SendAsync<PublishTaskDraftResponse>(
            HttpMethod.Post,
            "api/milanor/desktop/task-drafts/publish",
            draft,
            operationId,
            true,
            ct);

    /// <summary>
    /// Returns null both when the service answers 404 and when a receipt exists but does not match
    /// the expected operation and hash, so the caller cannot tell those two cases apart.
    /// </summary>
    public async Task<DesktopOperationReceiptResponse?> ReadOperationReceiptAsync(
        string operationId,
        bool isArtifactUpload,
        CancellationToken ct,
        string? expectedOperation = null,
        string? expectedRequestHash = null)
    {
        try
        {
            // SendAsync rejects a null body, so receipt is never null past this point.
            var receipt = await SendAsync<DesktopOperationReceiptResponse>(
                HttpMethod.Post,
                "api/milanor/desktop/operation-receipts/read",
                new DesktopOperationReceiptRequest(
                    operationId,
                    isArtifactUpload,
                    expectedOperation,
                    expectedRequestHash),
                idempotencyKey: null,
                requiresSession: true,
                ct);
            // Parsed as (expectedOperation is null || (operation matches && hash matches)) ?
            // receipt : null. With no expected operation, any receipt is returned. The operation
            // is compared case-sensitively, the hash case-insensitively, so "ABC" matches "abc".
            // If an operation is expected but the hash argument is null, the receipt's hash must
            // also be null.
            return expectedOperation is null
                || receipt.Operation == expectedOperation
                && string.Equals(receipt.RequestHash, expectedRequestHash, StringComparison.OrdinalIgnoreCase)
                ? receipt
                : null;
        }
        catch (MilanorApiException exception) when (exception.StatusCode == 404)
        {
            // Only 404 is absorbed here. Other statuses still throw MilanorApiException.
            return null;
        }
    }

    /// <summary>
    /// Reads the desktop inference route but deserializes into the same type as the operations
    /// business-agent configuration.
    /// </summary>
    public Task<BusinessAgentConfigurationResponse> GetInferenceProfileAsync(CancellationToken ct)
        => SendAsync<BusinessAgentConfigurationResponse>(
            HttpMethod.Get,
            "api/milanor/desktop/inference/profile",
            null,
            null,
            true,
            ct);

    public Task<IReadOnlyList<AssistantToolDefinition>> GetAssistantToolsAsync(CancellationToken ct)
        => SendAsync<IReadOnlyList<AssistantToolDefinition>>(
            HttpMethod.Get,
            "api/milanor/assistant/tools",
            null,
            null,
            true,
            ct);

    /// <summary>
    /// expectedRevision goes in the body together with the candidates and the current message, so
    /// the server receives all three in one request.
    /// </summary>
    public async Task SubmitMemoryCandidatesAsync(
        IReadOnlyList<BusinessMemoryCandidate> candidates,
        string currentUserMessage,
        long expectedRevision,
        CancellationToken ct)
    {
        // The response is discarded, but since it passes through SendAsync it must still be a
        // non-empty JSON body; a 204 answer raises MilanorApiException.
        await InvokeBusinessAsync(
            HttpMethod.Post,
            "api/milanor/me/business-memory/candidates",
            new { candidates, currentUserMessage, expectedRevision },
            null,
            ct);
    }

    public async Task<byte[]> DownloadDeliveryArtifactAsync(string uri, CancellationToken ct)
    {
        // An absolute uri replaces the base entirely, and a relative one is resolved against it.
        // Either way the result is checked before anything is sent.
        var target = new Uri(new Uri(BaseUrl), uri);
        var authority = new Uri(BaseUrl);
        // Scheme and authority (host plus any non-default port) must equal the base's exactly. The
        // path test uses the resolved absolute path: a relative "api/milanor/desktop/tasks/…"
        // against a base ending "/gw/" becomes "/gw/api/…" and is refused, while a leading
        // "/api/milanor/desktop/tasks/…" resolves from the root and passes.
        if (target.Scheme != authority.Scheme
            || target.Authority != authority.Authority
            || !target.AbsolutePath.StartsWith("/api/milanor/desktop/tasks/", StringComparison.Ordinal))
        {
            // Thrown before any request, so a refused target never sees the token.
            throw new UnauthorizedAccessException("交付文件必须来自当前授权业务服务。");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, target);
        // Set without checking for a token. Like GetAvatarBytesAsync, this path adds no request id
        // and never raises SessionInvalidated.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            AccessToken);

        using var response = await _httpClient.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, ct);
        }

        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Needs no session. The body names the client kind as "desktop".
    /// </summary>
    public Task<WeChatLoginSessionResponse> BeginDesktopWeChatLoginAsync(CancellationToken ct)
        => SendAsync<WeChatLoginSessionResponse>(HttpMethod.Post, "api/milanor/auth/wechat/session", new WeChatLoginSessionRequest("desktop"), null, requiresSession: false, ct);

    /// <summary>
    /// Each poll sends the poll token in the body. The reply is not applied as a session here.
    /// </summary>
    public Task<WeChatLoginStatusResponse> PollWeChatLoginAsync(string pollToken, CancellationToken ct)
        => SendAsync<WeChatLoginStatusResponse>(HttpMethod.Post, "api/milanor/auth/wechat/token", new WeChatLoginPollRequest(pollToken), null, requiresSession: false, ct);
}
