/*
 * Registers the signed-in account's endpoints under /api/milanor: balance and withdrawals,
 * notifications, user profiles and avatars, and business memory. Each handler resolves the caller
 * with Actor and hands the work to an injected service. Top-ups and withdrawal requests go through
 * IOperationExecutor with an operation name and a hash of the body. Profile routes pass the path's
 * actor id through Self. Avatar bytes go into BlobStore, an in-memory map from generated ids to
 * content type and bytes; that id is handed to SetAvatarFileAsync and read back later as the
 * actor's AvatarFile.
 */
using System.Text.Json;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using static BraneRen.Milanor.Server.HttpPipeline;

namespace BraneRen.Milanor.Server;

/// <summary>Wallet, notifications, profiles and business memory of the signed-in account.</summary>
public static class AccountRoutes
{
    public static void MapMilanorAccountRoutes(this WebApplication app)
    {
        var balance = app.MapGroup("/api/milanor/balance");
        balance.MapGet("", async (HttpContext http, IBalanceService balances, CancellationToken ct)
            => Map(await balances.GetAsync(Actor(http), ct)));
        balance.MapGet("/withdrawal-rules", (HttpContext http, IBalanceService balances, CancellationToken ct)
            => balances.GetWithdrawalRulesAsync(Actor(http), ct));
        // The executor receives the operation name, the caller, a hash of the body and the request
        // context. The balance change itself runs inside the delegate, using the executor's token.
        balance.MapPost("/topup", (TopUpRequest body, HttpContext http, IBalanceService balances, IOperationExecutor executor, CancellationToken ct)
            => executor.ExecuteAsync("TopUp", Actor(http), RequestHasher.Compute(body), Context(http),
                async token => Map(await balances.TopUpAsync(Actor(http), body.Amount, body.Note, token)), ct));
        // Missing paging values default to page 1 with 20 items. kind is passed through as given,
        // including null.
        balance.MapGet("/transactions", async (HttpContext http, IBalanceService balances, string? kind, int? page, int? pageSize, CancellationToken ct) =>
        {
            var result = await balances.ListTransactionsAsync(Actor(http), kind, page ?? 1, pageSize ?? 20, ct);
            return new BalanceTransactionPageResponse(result.Items.Select(Map).ToArray(), result.Total, result.Page, result.PageSize);
        });
        balance.MapGet("/withdrawals", async (HttpContext http, IBalanceService balances, CancellationToken ct)
            => (await balances.ListWithdrawalsAsync(Actor(http), ct)).Select(Map));
        // Like top-up, this runs through the executor under a body hash, and it forwards
        // ExpectedPolicyRevision together with the amount and account note.
        balance.MapPost("/withdrawals", (WithdrawalRequest body, HttpContext http, IBalanceService balances, IOperationExecutor executor, CancellationToken ct)
            => executor.ExecuteAsync("RequestWithdrawal", Actor(http), RequestHasher.Compute(body), Context(http),
                async token => Map(await balances.RequestWithdrawalAsync(Actor(http), body.Amount, body.AccountNote, token, body.ExpectedPolicyRevision)), ct));

        var notifications = app.MapGroup("/api/milanor/notifications");
        // Without a limit query value, the feed is read with a limit of 50.
        notifications.MapGet("", (HttpContext http, INotificationService feed, int? limit, CancellationToken ct)
            => feed.ListAsync(Actor(http), limit ?? 50, ct));
        // A body without Ids marks an empty list.
        notifications.MapPost("/read", (MarkNotificationsReadRequest body, HttpContext http, INotificationService feed, CancellationToken ct)
            => feed.MarkReadAsync(Actor(http), body.Ids ?? [], 50, ct));
        notifications.MapPost("/read-all", (HttpContext http, INotificationService feed, CancellationToken ct)
            => feed.MarkAllReadAsync(Actor(http), 50, ct));

        var users = app.MapGroup("/api/milanor/users");
        // ids is a comma-separated query value; Ids splits it and caps how many are kept.
        users.MapGet("", (HttpContext http, IUserProfileService profiles, string? ids, CancellationToken ct)
            => profiles.ListNamesAsync(Ids(http, ids), ct));
        users.MapGet("/{actorId}", async (string actorId, HttpContext http, IUserProfileService profiles, CancellationToken ct)
            => Found(await profiles.GetAsync(Self(http, actorId), ct)));
        users.MapPost("/{actorId}/profile", async (string actorId, UpdateProfileRequest body, HttpContext http, IUserProfileService profiles, CancellationToken ct)
            => Found(await profiles.UpdateDisplayNameAsync(Self(http, actorId), body.DisplayName ?? "", ct)));
        // The image arrives as base64 inside JSON. Its content type is compared in lower case, so
        // IMAGE/PNG passes and is stored as image/png.
        users.MapPost("/{actorId}/avatar", async (string actorId, UploadAvatarRequest body, HttpContext http, IUserProfileService profiles, BlobStore blobs, CancellationToken ct) =>
        {
            var contentType = body.ContentType?.ToLowerInvariant();
            if (contentType is not ("image/png" or "image/jpeg" or "image/webp"))
                throw new ArgumentException("头像只支持 PNG、JPEG 或 WebP 图片。");
            // A missing Data becomes an empty string, which decodes to zero bytes and is refused
            // below. Text that is not valid base64 makes FromBase64String throw a FormatException.
            var bytes = Convert.FromBase64String(body.Data ?? "");
            // The cap is 2 * 1024 * 1024 = 2,097,152 bytes. That exact size passes; one byte more
            // is refused.
            if (bytes.Length is 0 or > 2 * 1024 * 1024) throw new ArgumentException("头像图片需小于 2 MB。");
            // Self is evaluated before blobs.Put, so a path naming another account is refused
            // before anything is stored. Each accepted upload adds a new blob under a fresh id.
            return Found(await profiles.SetAvatarFileAsync(Self(http, actorId), blobs.Put(contentType, bytes), ct));
        });
        // This route does not go through Self. It throws KeyNotFoundException when the actor is
        // unknown, has no AvatarFile, or the blob id is not in the store.
        users.MapGet("/{actorId}/avatar", async (string actorId, IActorDirectory actors, BlobStore blobs, CancellationToken ct)
            => (await actors.GetAsync(actorId, ct))?.AvatarFile is { } file && blobs.Get(file) is { } blob
                ? Results.File(blob.Bytes, blob.ContentType)
                : throw new KeyNotFoundException("这个用户还没有头像。"));
        users.MapGet("/{actorId}/preferences", async (string actorId, HttpContext http, IUserProfileService profiles, CancellationToken ct)
            => Found(await profiles.GetPreferencesAsync(Self(http, actorId), ct)));
        users.MapPost("/{actorId}/preferences", async (string actorId, UpdateUserPreferencesRequest body, HttpContext http, IUserProfileService profiles, CancellationToken ct)
            => Found(await profiles.UpdatePreferencesAsync(Self(http, actorId), body.AutoApproveApplications, ct)));

        // Business memory is addressed by the caller's own identity only; these paths carry no
        // actor id.
        var memory = app.MapGroup("/api/milanor/me/business-memory");
        memory.MapGet("", (HttpContext http, IUserBusinessMemoryService memories, CancellationToken ct) => memories.GetAsync(Actor(http), ct));
        memory.MapPut("", (UpdateUserBusinessMemoryRequest body, HttpContext http, IUserBusinessMemoryService memories, CancellationToken ct)
            => memories.UpdateAsync(Actor(http), body, ct));
        // Null candidates and a null message become empty values. ExpectedRevision is passed on as
        // sent.
        memory.MapPost("/candidates", (MemoryCandidatesRequest body, HttpContext http, IUserBusinessMemoryService memories, CancellationToken ct)
            => memories.LearnAsync(Actor(http), body.Candidates ?? [], body.CurrentUserMessage ?? "", body.ExpectedRevision, ct));
    }

    /// <summary>The body the desktop sends with the memory facts its local model proposed.</summary>
    private sealed record MemoryCandidatesRequest(IReadOnlyList<BusinessMemoryCandidate>? Candidates, string? CurrentUserMessage, long ExpectedRevision);

    /// <summary>Profiles and settings are read and changed by their own account only.</summary>
    private static string Self(HttpContext http, string actorId)
        => Actor(http) == actorId ? actorId : throw new ForbiddenOperationException(Actor(http), MilanorAction.ViewTask);

    /// <summary>
    /// Actor is called and its value dropped, so the same caller resolution as on the other routes
    /// runs before the query is parsed.
    /// </summary>
    private static string[] Ids(HttpContext http, string? ids)
    {
        Actor(http);
        // Splits on commas, trims each part, drops empty ones and keeps at most the first 200. For
        // example, " a, ,b " gives [a, b], and a null query gives an empty array.
        return (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(200).ToArray();
    }

    /// <summary>
    /// Turns a null from a profile service into KeyNotFoundException, so routes that wrap their
    /// result in Found never return null.
    /// </summary>
    private static T Found<T>(T? value) => value ?? throw new KeyNotFoundException("用户不存在。");

    public static BalanceResponse Map(BalanceSnapshotRecord snapshot)
        => new(snapshot.ActorId, snapshot.Balance, snapshot.Transactions.Select(Map).ToArray());

    private static BalanceTransactionResponse Map(BalanceTransactionRecord entry)
        => new(entry.Id, entry.Amount, entry.Kind, entry.TaskId, entry.Note, entry.CreatedAt);

    /// <summary>
    /// A null reviewer id and a null review note are sent as empty strings; the other fields are
    /// copied as they are.
    /// </summary>
    public static WithdrawalResponse Map(WithdrawalRecord withdrawal)
        => new(withdrawal.Id, withdrawal.ActorId, withdrawal.Amount, withdrawal.Status, withdrawal.AccountNote, withdrawal.RequestedAt,
            withdrawal.ReviewedAt, withdrawal.ReviewerId ?? "", withdrawal.ReviewNote ?? "");
}

/// <summary>Uploaded files (avatars and delivery artifacts), kept in memory by id.</summary>
public sealed class BlobStore
{
    /// <summary>
    /// Entries live only in this process's memory. The shown code adds and reads them but never
    /// removes one.
    /// </summary>
    public sealed record Blob(string ContentType, byte[] Bytes);

    /// <summary>
    /// Keys are compared ordinally. Every read and write holds _gate, so Put and Get can be called
    /// from concurrent requests.
    /// </summary>
    private readonly Dictionary<string, Blob> _blobs = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public string Put(string contentType, byte[] bytes)
    {
        // Ids are new GUIDs in N format (32 hex digits), so each Put adds a new entry, even for
        // identical bytes.
        var id = Guid.NewGuid().ToString("N");
        lock (_gate) _blobs[id] = new Blob(contentType, bytes);
        return id;
    }

    public Blob? Get(string id)
    {
        // An unknown id returns null instead of throwing.
        lock (_gate) return _blobs.GetValueOrDefault(id);
    }
}
