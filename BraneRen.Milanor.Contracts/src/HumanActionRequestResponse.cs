/*
 * Immutable record carrying a human action request's payload, status, assignee, timestamps and
 * result JSON.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record HumanActionRequestResponse(
    Guid Id, Guid? TaskId, Guid? AgentRunId, string ActionType, string PayloadJson,
    string Status, string? AssignedActorId, DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt, DateTimeOffset? CompletedAt, string? ResultJson);
