/*
 * Message routing contract. A caller submits an envelope and gets a receipt, claims the next
 * envelope for a session under a lease owner and duration, and then marks it delivered, completed,
 * failed or cancelled.
 */
using BraneRen.Core.Entities;

namespace BraneRen.Core.Interfaces;

public interface IAgentMessageRouter
{
    Task<AgentMessageReceipt> SubmitAsync(
        AgentMessageEnvelope message,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, and the caller supplies both the lease owner and the lease duration.
    /// </summary>
    Task<AgentMessageEnvelope?> ClaimNextAsync(
        string targetSessionId,
        string leaseOwner,
        TimeSpan leaseDuration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other Mark calls, delivery takes the lease owner.
    /// </summary>
    Task<bool> MarkDeliveredAsync(
        string messageId,
        string leaseOwner,
        CancellationToken cancellationToken = default);

    Task<bool> MarkCompletedAsync(
        string messageId,
        string? replyMessageId = null,
        CancellationToken cancellationToken = default);

    Task<bool> MarkFailedAsync(
        string messageId,
        string? errorCode,
        bool retryable,
        CancellationToken cancellationToken = default);

    Task<bool> MarkCancelledAsync(
        string messageId,
        string? reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies the current time, and the result is a count.
    /// </summary>
    Task<int> ReleaseExpiredLeasesAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken = default);
}
