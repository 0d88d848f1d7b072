/*
 * Immutable record carrying one agent run's status, JSON input and result, timestamps and failure
 * text.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Lease, attempt, budget, expiry and heartbeat parameters are optional, defaulting to null or
/// zero.
/// </summary>
public sealed record AgentRunResponse(
    Guid Id, Guid? TaskId, string AgentType, string Status, string InputJson,
    string? ResultJson, DateTimeOffset CreatedAt, DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt, string? Failure,
    string? LeaseOwner = null, DateTimeOffset? LeaseUntil = null,
    int Attempts = 0, int? TokenBudget = null,
    DateTimeOffset? ExpiresAt = null, DateTimeOffset? LastHeartbeatAt = null,
    Guid? AttemptToken = null);
