namespace BraneRen.Core.Remote;

/// <summary>
/// Payload for driving or loading one session owned by the lifetime authority.
/// </summary>
public sealed record RemoteSessionCommand
{
    /// <summary>
    /// Sender-scoped session identity.
    /// </summary>
    public string SessionId { get; init; } = "";

    /// <summary>
    /// Message text or history query.
    /// </summary>
    public string Text { get; init; } = "";

    /// <summary>
    /// Sender-scoped business identity.
    /// </summary>
    public string BusinessCode { get; init; } = "";

    /// <summary>
    /// Business module identity.
    /// </summary>
    public string ModuleId { get; init; } = "";

    /// <summary>
    /// Sender-scoped operation channel.
    /// </summary>
    public string ChannelKey { get; init; } = "";

    /// <summary>
    /// Business command or action identity.
    /// </summary>
    public string Action { get; init; } = "";

    /// <summary>
    /// Command argument value such as session settings JSON.
    /// </summary>
    public string Value { get; init; } = "";

    /// <summary>
    /// Sender-owned turn or approval execution identity.
    /// </summary>
    public string RequestId { get; init; } = "";

    /// <summary>
    /// Sender-owned continuation identity.
    /// </summary>
    public string TurnId { get; init; } = "";

    /// <summary>
    /// Session-local integration sequence already delivered to the client.
    /// </summary>
    public long AfterSequence { get; init; }

    /// <summary>
    /// Ownership authority version expected by the sender. Zero skips the check.
    /// </summary>
    public long ExpectedAuthorityEpoch { get; init; }

    /// <summary>
    /// Plan revision expected by the sender. Zero skips the check.
    /// </summary>
    public int ExpectedPlanRevision { get; init; }

    /// <summary>
    /// Direct approval decision for a pending tool approval.
    /// </summary>
    public bool Approved { get; init; }

    /// <summary>
    /// Whether load/history queries should return the paginated snapshot.
    /// </summary>
    public bool PagedHistory { get; init; }

    /// <summary>
    /// Opaque cursor returned by a previous paginated history query.
    /// </summary>
    public RemoteHistoryCursor? HistoryCursor { get; init; }
}
