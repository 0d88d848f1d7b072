/*
 * Manages system announcements. Any active actor can read the messages visible to them, and a
 * manager can list, publish and deactivate messages. Publishing and deactivating each run through
 * the operation executor with an operation name, the actor id and a hash of the request. Inside
 * that delegate they check the ManageSystemMessages permission, change the store and then write an
 * audit record. Audience strings are normalized on write to "all" or "role:<enum name>", which are
 * the two shapes IsVisible matches against an actor's role on read.
 */
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class SystemMessageService : ISystemMessageService
{
    /// <summary>
    /// These are the only accepted level values; NormalizeLevel turns any other value into "info".
    /// </summary>
    private static readonly string[] Levels = ["info", "warning", "success"];

    private readonly ISystemMessageStore store;
    private readonly IActorDirectory actorDirectory;
    private readonly IMilanorAuthorization authorization;
    private readonly IOperationExecutor operationExecutor;
    private readonly IAuditWriter auditWriter;
    private readonly TimeProvider timeProvider;

    public SystemMessageService(
        ISystemMessageStore store,
        IActorDirectory actorDirectory,
        IMilanorAuthorization authorization,
        IOperationExecutor operationExecutor,
        IAuditWriter auditWriter,
        TimeProvider timeProvider)
    {
        this.store = store;
        this.actorDirectory = actorDirectory;
        this.authorization = authorization;
        this.operationExecutor = operationExecutor;
        this.auditWriter = auditWriter;
        this.timeProvider = timeProvider;
    }

    public async Task<IReadOnlyList<SystemMessageResponse>> ListForActorAsync(string actorId, CancellationToken cancellationToken)
    {
        // An unknown or inactive actor gets an empty list, not an error, and no permission check
        // is made here because IsVisible alone decides what an actor sees.
        var actor = await actorDirectory.GetAsync(actorId, cancellationToken);
        if (actor is null || !actor.IsActive)
        {
            return [];
        }

        // The time is read once, so every record is judged against the same instant.
        var now = timeProvider.GetUtcNow();
        // This passes false where ListAllAsync passes true; either way IsVisible then drops
        // inactive, expired and other-audience records, newest first.
        return (await store.ListAsync(false, cancellationToken))
            .Where(record => IsVisible(record, actor.Role, now))
            .OrderByDescending(record => record.CreatedAt)
            .Select(Map)
            .ToArray();
    }

    public async Task<IReadOnlyList<SystemMessageResponse>> ListAllAsync(string actorId, CancellationToken cancellationToken)
    {
        // The permission is checked before the store is read, and no IsVisible filter is applied,
        // so inactive and expired records are included.
        await authorization.EnsureAsync(actorId, MilanorAction.ManageSystemMessages, null, cancellationToken);
        return (await store.ListAsync(true, cancellationToken)).OrderByDescending(record => record.CreatedAt).Select(Map).ToArray();
    }

    /// <summary>
    /// The request hash is taken from the raw request before any trimming or normalization inside
    /// the delegate.
    /// </summary>
    public Task<SystemMessageResponse> CreateAsync(string actorId, CreateSystemMessageRequest request, CancellationToken cancellationToken, OperationContext? context = null) =>
        operationExecutor.ExecuteAsync(
            "CreateSystemMessage",
            actorId,
            RequestHasher.Compute(request),
            context,
            async operationCancellationToken =>
            {
                await authorization.EnsureAsync(actorId, MilanorAction.ManageSystemMessages, null, operationCancellationToken);
                // A null title or body becomes empty and so fails the empty check. Lengths are
                // measured after trimming, so "  ab  " counts as 2.
                var title = request.Title?.Trim() ?? string.Empty;
                var body = request.Body?.Trim() ?? string.Empty;
                if (title.Length == 0) throw new DomainValidationException("系统消息标题不能为空。");
                if (title.Length > 120) throw new DomainValidationException("系统消息标题不能超过 120 个字符。");
                if (body.Length == 0) throw new DomainValidationException("系统消息内容不能为空。");
                if (body.Length > 4_000) throw new DomainValidationException("系统消息内容不能超过 4000 个字符。");
                // An unknown level quietly falls back to "info", but an unknown audience throws.
                var level = NormalizeLevel(request.Level);
                var audience = NormalizeAudience(request.Audience);
                // ExpiresAt is stored exactly as given, with no check against the current time. A
                // past value makes the message invisible at once under IsVisible.
                var record = new SystemMessageRecord(
                    Guid.NewGuid(),
                    title,
                    body,
                    level,
                    audience,
                    actorId,
                    timeProvider.GetUtcNow(),
                    request.ExpiresAt,
                    true);
                // The audit entry is built from the record returned by the store, not from the
                // local one.
                var saved = await store.AddAsync(record, operationCancellationToken);
                await auditWriter.WriteAsync(
                    new AuditRecord(
                        Guid.NewGuid(),
                        "SystemMessagePublished",
                        actorId,
                        null,
                        context?.RequestId,
                        context?.IdempotencyKey,
                        timeProvider.GetUtcNow(),
                        new Dictionary<string, string>
                        {
                            ["messageId"] = saved.Id.ToString("D"),
                            ["level"] = saved.Level,
                            ["audience"] = saved.Audience
                        }),
                    operationCancellationToken);
                return Map(saved);
            },
            cancellationToken);

    /// <summary>
    /// The hash covers only the id, so two deactivation requests for the same message hash the
    /// same.
    /// </summary>
    public Task DeactivateAsync(string actorId, Guid id, CancellationToken cancellationToken, OperationContext? context = null) =>
        operationExecutor.ExecuteAsync(
            "DeactivateSystemMessage",
            actorId,
            RequestHasher.Compute(new { id }),
            context,
            async operationCancellationToken =>
            {
                await authorization.EnsureAsync(actorId, MilanorAction.ManageSystemMessages, null, operationCancellationToken);
                // A null from SetActiveAsync means no such message: a validation error is thrown
                // and no audit record is written.
                var message = await store.SetActiveAsync(id, false, operationCancellationToken)
                    ?? throw new DomainValidationException("系统消息不存在。");
                await auditWriter.WriteAsync(
                    new AuditRecord(
                        Guid.NewGuid(),
                        "SystemMessageDeactivated",
                        actorId,
                        null,
                        context?.RequestId,
                        context?.IdempotencyKey,
                        timeProvider.GetUtcNow(),
                        new Dictionary<string, string> { ["messageId"] = message.Id.ToString("D") }),
                    operationCancellationToken);
                // The delegate must return a value, but the public method exposes only a Task, so
                // this true is not seen by callers.
                return true;
            },
            cancellationToken);

    /// <summary>
    /// A record is hidden if it is inactive, or if it expires at or before now; an expiry equal to
    /// now hides it. A blank audience counts as "all". For "role:" audiences, the text after the
    /// prefix is trimmed and compared to the role name ignoring case, so "role: admin" matches a
    /// role whose name is Admin.
    /// </summary>
    private static bool IsVisible(SystemMessageRecord record, MilanorActorRole role, DateTimeOffset now)
    {
        if (!record.IsActive || record.ExpiresAt is { } expiresAt && expiresAt <= now) return false;
        if (string.IsNullOrWhiteSpace(record.Audience) || record.Audience.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;
        return record.Audience.StartsWith("role:", StringComparison.OrdinalIgnoreCase)
            && string.Equals(record.Audience[5..].Trim(), role.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, null gives "info", " Warning " gives "warning", and "error" gives "info".
    /// </summary>
    private static string NormalizeLevel(string? level)
    {
        var normalized = (level ?? "info").Trim().ToLowerInvariant();
        return Levels.Contains(normalized) ? normalized : "info";
    }

    /// <summary>
    /// A null or blank audience becomes "all". Enum.IsDefined rejects numeric or combined values
    /// that TryParse would accept, such as "role:99". A valid role is rewritten with the enum's own
    /// name and casing, so stored audiences have one spelling per role.
    /// </summary>
    private static string NormalizeAudience(string? audience)
    {
        var normalized = (audience ?? "all").Trim();
        if (normalized.Length == 0 || normalized.Equals("all", StringComparison.OrdinalIgnoreCase)) return "all";
        if (normalized.StartsWith("role:", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<MilanorActorRole>(normalized[5..].Trim(), true, out var role) && Enum.IsDefined(role))
        {
            return $"role:{role}";
        }
        throw new DomainValidationException("系统消息受众只能是 all 或 role:<角色名>。");
    }

    /// <summary>
    /// Copies the record's fields one-to-one into the response.
    /// </summary>
    private static SystemMessageResponse Map(SystemMessageRecord record) =>
        new(record.Id, record.Title, record.Body, record.Level, record.Audience, record.CreatedBy, record.CreatedAt, record.ExpiresAt, record.IsActive);
}
