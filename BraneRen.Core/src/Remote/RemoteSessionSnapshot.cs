namespace BraneRen.Core.Remote;

using BraneRen.Core.Agent;

/// <summary>
/// Durable session view transported by protocol-neutral ownership requests.
/// </summary>
public sealed record RemoteSessionSnapshot
{
    /// <summary>
    /// Session identity.
    /// </summary>
    public string SessionId { get; init; } = "";

    /// <summary>
    /// Session title.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Sender-supplied business identity copied from the session contract.
    /// </summary>
    public string BusinessCode { get; init; } = "";

    /// <summary>
    /// Sender-supplied business module identity copied from the session contract.
    /// </summary>
    public string ModuleId { get; init; } = "";

    /// <summary>
    /// Sender-supplied operation channel copied from the session contract.
    /// </summary>
    public string ChannelKey { get; init; } = "";

    /// <summary>
    /// Active workspace identity copied from the session contract.
    /// </summary>
    public string WorkspaceId { get; init; } = "";

    /// <summary>
    /// User-visible preview of the latest message.
    /// </summary>
    public string LastMessagePreview { get; init; } = "";

    /// <summary>
    /// Session creation time.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Latest message time visible to clients.
    /// </summary>
    public DateTime LastMessageTime { get; init; }

    /// <summary>
    /// Whether this owner has an active turn for the session.
    /// </summary>
    public bool IsExecuting { get; init; }

    /// <summary>
    /// Runtime lifecycle state for the session-scoped dialog interface.
    /// </summary>
    public AgentRunState RuntimeState { get; init; } = new();

    /// <summary>
    /// Durable messages in chronological order.
    /// </summary>
    public IReadOnlyList<RemoteMessageSnapshot> Messages { get; init; } = Array.Empty<RemoteMessageSnapshot>();

    /// <summary>
    /// Bounded history page.
    /// </summary>
    public RemoteHistoryPage? HistoryPage { get; init; }
}
