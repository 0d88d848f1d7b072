namespace BraneRen.Core.Remote;

/// <summary>
/// Opaque page cursor based on durable message position plus stream offset.
/// </summary>
public sealed record RemoteHistoryCursor(string MessageId, int Position, int Offset = 0, string? Digest = null);

/// <summary>
/// One page of durable history messages with the cursor for the next page and an optional fragment.
/// </summary>
public sealed record RemoteHistoryPage(IReadOnlyList<RemoteMessageSnapshot> Messages, RemoteHistoryCursor? Next, RemoteHistoryFragment? Fragment = null);
