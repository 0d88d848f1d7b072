/*
 * Immutable positional records describing a dispute and a single task event, compared by value.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// AssignmentId defaults to null, so existing callers may omit it.
/// </summary>
public sealed record DisputeResponse(
    Guid Id,
    string OpenedBy,
    string Reason,
    DateTimeOffset OpenedAt,
    string Status,
    string ResolvedBy,
    string Resolution,
    bool? AcceptedDelivery,
    DateTimeOffset? ResolvedAt,
    Guid? AssignmentId = null);

public sealed record TaskEventResponse(
    string Name,
    string ActorId,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string> Data);
