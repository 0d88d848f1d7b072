/*
 * Registers the desktop endpoints under /api/milanor/desktop and the services behind them.
 * DeliveryArtifactStore keeps uploaded delivery files in BlobStore. As the
 * IDeliveryArtifactValidator, it checks that file artifacts in a submission point at uploads for
 * the same task, assignment and supplier, and it replaces their name, digest, size and content
 * type with the stored values. DesktopInferenceRuns holds in-memory model runs keyed by the
 * client's run id: begin opens a run with a budget and deadline, complete calls the configured
 * model and adds the reported tokens, and close removes it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;
using static BraneRen.Milanor.Server.HttpPipeline;

namespace BraneRen.Milanor.Server;

/// <summary>Delivery files, delegated submissions and the desktop's model runs.</summary>
public static class DesktopRoutes
{
    public static void MapMilanorDesktopRoutes(this WebApplication app)
    {
        var desktop = app.MapGroup("/api/milanor/desktop");
        // The file arrives as base64 inside JSON. A missing ContentBase64 decodes to zero bytes,
        // which UploadAsync then refuses.
        desktop.MapPost("/tasks/{id:guid}/artifacts", (Guid id, UploadDeliveryArtifactRequest body, HttpContext http, DeliveryArtifactStore artifacts,
            IOperationExecutor executor, CancellationToken ct) =>
        {
            var bytes = Convert.FromBase64String(body.ContentBase64 ?? "");
            // The executor's request hash is built from task, assignment, name, content type and
            // the SHA-256 of the decoded bytes, not from the whole body.
            var hash = RequestHasher.DeliveryUpload(id, body.AssignmentId, body.Name, Convert.ToHexStringLower(SHA256.HashData(bytes)), body.ContentType);
            return executor.ExecuteAsync("UploadDeliveryArtifact", Actor(http), hash, Context(http),
                token => artifacts.UploadAsync(id, body.AssignmentId, Actor(http), body.Name, body.ContentType, bytes, token), ct);
        });
        // Access is checked inside DownloadAsync. The file is served with its stored content type,
        // and the sanitised file name is used as the download name.
        desktop.MapGet("/tasks/{id:guid}/artifacts/{artifactId}", async (Guid id, string artifactId, HttpContext http, DeliveryArtifactStore artifacts, CancellationToken ct) =>
        {
            var (upload, bytes) = await artifacts.DownloadAsync(id, artifactId, Actor(http), ct);
            return Results.File(bytes, upload.ContentType, upload.Name);
        });
        // A probe that resolves the caller and then always answers supported = true.
        desktop.MapGet("/delegated-delivery", (HttpContext http) =>
        {
            Actor(http);
            return new { supported = true };
        });
        // Hands the body and request context straight to ITaskService.SubmitDeliveryAsync; no
        // executor hash is computed here.
        desktop.MapPost("/tasks/{id:guid}/delegated-submission", (Guid id, SubmitDeliveryRequest body, HttpContext http, ITaskService tasks, CancellationToken ct)
            => tasks.SubmitDeliveryAsync(id, body, ct, Context(http)));

        var inference = desktop.MapGroup("/inference");
        // Resolves the caller, then returns the stored business agent configuration in the shape
        // OperationsRoutes.Map produces.
        inference.MapGet("/profile", async (HttpContext http, IBusinessAgentConfigurationStore store, CancellationToken ct) =>
        {
            Actor(http);
            return OperationsRoutes.Map(await store.GetAsync(ct));
        });
        // The begin, complete and close routes share InferenceRunRequest. Fields a call does not
        // use, such as TokenBudget on complete or Payload on begin, are left at their defaults.
        inference.MapPost("/runs/begin", (InferenceRunRequest body, HttpContext http, DesktopInferenceRuns runs, CancellationToken ct)
            => runs.BeginAsync(Actor(http), body.RunId, body.Purpose, body.TokenBudget, body.ExpiresAt, ct));
        inference.MapPost("/runs/complete", (InferenceRunRequest body, HttpContext http, DesktopInferenceRuns runs, CancellationToken ct)
            => runs.CompleteAsync(Actor(http), body.RunId, body.Purpose, body.Payload, ct));
        // Close reads only RunId; unlike complete, it does not compare the purpose.
        inference.MapPost("/runs/close", (InferenceRunRequest body, HttpContext http, DesktopInferenceRuns runs, CancellationToken ct)
            => runs.CloseAsync(Actor(http), body.RunId, ct));
    }

    /// <summary>The body of the desktop's begin, complete and close calls for one model run.</summary>
    public sealed record InferenceRunRequest(string RunId, string Purpose, int TokenBudget, DateTimeOffset ExpiresAt, JsonElement Payload);
}

/// <summary>
/// Files a supplier uploads for a delivery, and the check that a submission names only files that
/// were uploaded by that supplier for that assignment (their stored size and digest replace
/// whatever the request claims).
/// </summary>
public sealed class DeliveryArtifactStore(ITaskRepository tasks, IMilanorAuthorization authorization, BlobStore blobs) : IDeliveryArtifactValidator
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes per file.
    /// </summary>
    private const int MaximumSize = 10 * 1024 * 1024;
    /// <summary>
    /// Links an upload id to the task, assignment and uploader it was made for, and to the blob
    /// that holds its bytes.
    /// </summary>
    private sealed record Upload(Guid TaskId, Guid AssignmentId, string ActorId, string BlobId, DeliveryArtifactUploadResponse Response);

    /// <summary>
    /// Keyed by upload id, held in memory and guarded by _gate.
    /// </summary>
    private readonly Dictionary<string, Upload> _uploads = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public async Task<DeliveryArtifactUploadResponse> UploadAsync(Guid taskId, Guid assignmentId, string actorId, string name, string contentType, byte[] bytes, CancellationToken ct)
    {
        var task = await tasks.GetAsync(taskId, ct) ?? throw new TaskNotFoundException(taskId);
        // The caller must pass the SubmitDelivery check for the task and must also be the supplier
        // of the named assignment.
        await authorization.EnsureAsync(actorId, MilanorAction.SubmitDelivery, task, ct);
        if (!task.Assignments.Any(item => item.Id == assignmentId && item.SupplierId == actorId))
            throw new ForbiddenOperationException(actorId, MilanorAction.SubmitDelivery);
        // The name is trimmed and only its last path segment is kept, so "reports/final.pdf" is
        // stored as "final.pdf". A null name becomes empty and is refused, as are names longer
        // than 200 characters.
        var fileName = Path.GetFileName(name?.Trim() ?? "");
        if (fileName.Length is 0 or > 200) throw new ArgumentException("请提供有效的文件名。");
        if (bytes.Length is 0 or > MaximumSize) throw new ArgumentException("单个交付文件需大于 0 且不超过 10 MB。");
        var id = Guid.NewGuid().ToString("N");
        // The URI embeds the task id in D format and the upload id; ValidateAsync later recognises
        // files by this prefix. The digest is lower-case hex SHA-256, and a blank content type is
        // stored as application/octet-stream.
        var response = new DeliveryArtifactUploadResponse(id, fileName, $"/api/milanor/desktop/tasks/{taskId:D}/artifacts/{id}",
            Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length, string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        lock (_gate) _uploads[id] = new Upload(taskId, assignmentId, actorId, blobs.Put(response.ContentType, bytes), response);
        return response;
    }

    public async Task<(DeliveryArtifactUploadResponse Upload, byte[] Bytes)> DownloadAsync(Guid taskId, string artifactId, string actorId, CancellationToken ct)
    {
        Upload? upload;
        lock (_gate) upload = _uploads.GetValueOrDefault(artifactId);
        // An unknown id, or an upload id requested under a different task, is treated as missing.
        if (upload is null || upload.TaskId != taskId) throw new KeyNotFoundException("交付文件不存在。");
        await authorization.EnsureAsync(actorId, MilanorAction.ViewTask, await tasks.GetAsync(taskId, ct), ct);
        // The blob was put in the same UploadAsync call that registered the upload, so it is read
        // without a null check.
        return (upload.Response, blobs.Get(upload.BlobId)!.Bytes);
    }

    /// <summary>
    /// Returns the artifacts in their original order. The mapping runs eagerly through ToArray and
    /// the method is not async, so a refusal is thrown to the caller directly rather than returned
    /// as a faulted task.
    /// </summary>
    public Task<IReadOnlyList<DeliveryArtifactRequest>> ValidateAsync(Guid taskId, Guid assignmentId, string actorId,
        IReadOnlyList<DeliveryArtifactRequest> artifacts, CancellationToken cancellationToken)
    {
        var prefix = $"/api/milanor/desktop/tasks/{taskId:D}/artifacts/";
        var checkedArtifacts = artifacts.Select(artifact =>
        {
            // Artifacts whose kind is not "file", in any casing, pass through untouched.
            if (!string.Equals(artifact.Kind, "file", StringComparison.OrdinalIgnoreCase)) return artifact;
            Upload? upload = null;
            // After the prefix, the rest of the URI is the upload id. A URI outside this task's
            // prefix leaves upload null and is refused below.
            if (artifact.Uri?.StartsWith(prefix, StringComparison.Ordinal) == true)
                lock (_gate) upload = _uploads.GetValueOrDefault(artifact.Uri[prefix.Length..]);
            if (upload is null || upload.AssignmentId != assignmentId || upload.ActorId != actorId)
                throw new DomainValidationException($"交付文件「{artifact.Name}」不是本接取单上传的文件，请重新上传。");
            // Client metadata is parsed into a map whose keys ignore case. A null MetadataJson
            // counts as an empty object.
            var metadata = new Dictionary<string, JsonElement>(
                JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(artifact.MetadataJson ?? "{}") ?? [], StringComparer.OrdinalIgnoreCase);
            // Removal ignores case, so client keys such as SHA256 or Size also go. For example,
            // {Size:1, note:x} ends as {note:x, sha256, size, contentType}, with the stored
            // values.
            foreach (var key in new[] { "sha256", "size", "contentType" }) metadata.Remove(key);
            metadata["sha256"] = JsonSerializer.SerializeToElement(upload.Response.Sha256);
            metadata["size"] = JsonSerializer.SerializeToElement(upload.Response.Size);
            metadata["contentType"] = JsonSerializer.SerializeToElement(upload.Response.ContentType);
            // The stored, sanitised file name also replaces whatever Name the request gave.
            return artifact with { Name = upload.Response.Name, MetadataJson = JsonSerializer.Serialize(metadata) };
        }).ToArray();
        return Task.FromResult<IReadOnlyList<DeliveryArtifactRequest>>(checkedArtifacts);
    }
}

/// <summary>
/// The desktop's model runs: each is opened with a token budget and a deadline, its completions go
/// to the configured model route and are charged to the budget, and its usage is recorded.
/// </summary>
public sealed class DesktopInferenceRuns(IServiceScopeFactory scopes, IAgentRunStore runStore, TimeProvider clock)
{
    /// <summary>
    /// UsedTokens starts at 0 and grows by each completion's reported usage. RecordId is the agent
    /// run store's record for the run.
    /// </summary>
    private sealed record Run(Guid RecordId, string ActorId, string Purpose, int TokenBudget, DateTimeOffset ExpiresAt, int UsedTokens);

    private readonly Dictionary<string, Run> _runs = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public async Task<object> BeginAsync(string actorId, string runId, string purpose, int tokenBudget, DateTimeOffset expiresAt, CancellationToken ct)
    {
        // Budgets run from 1 to 65,536 tokens, and the deadline must be later than the injected
        // clock's current time.
        if (string.IsNullOrWhiteSpace(runId) || tokenBudget is < 1 or > 65_536 || expiresAt <= clock.GetUtcNow())
            throw new ArgumentException("推理运行需要编号、1-65536 的 Token 预算和未来的截止时间。");
        // The store record is started before the run id is claimed in _runs. A run id already in
        // use then throws IdempotencyConflictException.
        var record = await runStore.StartAsync(null, purpose, "{}", actorId, ct, new AgentRunStartOptions(true, tokenBudget, expiresAt));
        lock (_gate)
            if (!_runs.TryAdd(runId, new Run(record.Id, actorId, purpose, tokenBudget, expiresAt, 0)))
                throw new IdempotencyConflictException(runId);
        return new { runId, tokenBudget, expiresAt };
    }

    public async Task<JsonElement> CompleteAsync(string actorId, string runId, string purpose, JsonElement payload, CancellationToken ct)
    {
        Run run;
        // A run that was closed, or never begun, is unknown here.
        lock (_gate) run = _runs.GetValueOrDefault(runId) ?? throw new KeyNotFoundException("推理运行不存在或已结束。");
        // Only the account and purpose the run was begun with may complete it.
        if (run.ActorId != actorId || run.Purpose != purpose) throw new ForbiddenOperationException(actorId, MilanorAction.ViewTask);
        // The budget is compared only before the call, so a call may end above it. With a budget
        // of 1,000 and 900 used, a call reporting 400 is allowed and leaves 1,300 used; the next
        // call is refused.
        if (run.ExpiresAt <= clock.GetUtcNow() || run.UsedTokens >= run.TokenBudget) throw new ArgumentException("推理运行已超时或用完预算。");
        // The configuration store and the assistant are resolved from a fresh scope, because this
        // class receives a scope factory rather than those services.
        using var scope = scopes.CreateScope();
        var configuration = (await scope.ServiceProvider.GetRequiredService<IBusinessAgentConfigurationStore>().GetAsync(ct)).Configuration;
        if (!configuration.IsConfigured) throw new ModelUnavailableException("运营尚未配置模型服务。");
        // The payload is copied into a key map and its model field is overwritten, so the
        // configured model is sent whatever the desktop named.
        var body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(payload.GetRawText()) ?? [];
        body["model"] = JsonSerializer.SerializeToElement(configuration.Model);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        JsonElement result;
        try
        {
            result = await scope.ServiceProvider.GetRequiredService<OpenAiCompatibleConversationAssistant>()
                .CompleteAsync(configuration, JsonSerializer.SerializeToElement(body), ct);
        }
        catch (ModelUnavailableException)
        {
            // A ModelUnavailableException is recorded as a failed usage entry with no token counts
            // and then rethrown. UsedTokens stays unchanged.
            await runStore.RecordUsageAsync(run.RecordId, configuration.Provider, configuration.Model, null, null, stopwatch.ElapsedMilliseconds, "failed", ct);
            throw;
        }
        // A result without a usage object leaves usage at its default, and every Read then returns
        // null.
        var usage = result.TryGetProperty("usage", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        int? Read(string name) => usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number ? item.GetInt32() : null;
        // total_tokens is used when present. Otherwise prompt and completion tokens are added,
        // counting missing ones as 0. For example, {prompt_tokens:120, completion_tokens:30} gives
        // 150, and no usage gives 0.
        var used = Read("total_tokens") ?? (Read("prompt_tokens") ?? 0) + (Read("completion_tokens") ?? 0);
        // Run is an immutable record, so the entry is replaced with a copy that carries the new
        // total.
        lock (_gate) _runs[runId] = run with { UsedTokens = run.UsedTokens + used };
        await runStore.RecordUsageAsync(run.RecordId, configuration.Provider, configuration.Model, Read("prompt_tokens"), Read("completion_tokens"),
            stopwatch.ElapsedMilliseconds, "success", ct);
        return result;
    }

    public async Task<object> CloseAsync(string actorId, string runId, CancellationToken ct)
    {
        Run? run;
        lock (_gate)
        {
            run = _runs.GetValueOrDefault(runId);
            // The run is removed only when the caller began it. An unknown id, or another
            // account's run, is left in place.
            if (run?.ActorId == actorId) _runs.Remove(runId);
        }
        if (run?.ActorId == actorId) await runStore.CompleteAsync(run.RecordId, "Completed", "{}", null, ct);
        // When nothing was removed, the answer is closed = false instead of an exception, so
        // closing twice does not fail.
        return new { runId, closed = run?.ActorId == actorId };
    }
}
