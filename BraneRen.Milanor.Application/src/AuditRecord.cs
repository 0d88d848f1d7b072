/*
 * Immutable audit entry: action, actor, optional task, request and idempotency keys, time,
 * metadata.
 */
namespace BraneRen.Milanor.Application;

public sealed record AuditRecord(
    Guid Id,
    string Action,
    string ActorId,
    Guid? TaskId,
    string RequestId,
    string IdempotencyKey,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string> Metadata);
