/*
 * Immutable record of a dispute, whose resolution details and linked assignment are optional and
 * default to null.
 */
namespace BraneRen.Milanor.Domain;

public sealed record DisputeCase(
    Guid Id,
    string OpenedBy,
    string Reason,
    DateTimeOffset OpenedAt,
    DisputeStatus Status,
    string? ResolvedBy = null,
    string? Resolution = null,
    bool? AcceptedDelivery = null,
    DateTimeOffset? ResolvedAt = null,
    Guid? AssignmentId = null
);
