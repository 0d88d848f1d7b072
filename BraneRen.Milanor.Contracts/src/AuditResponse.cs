/*
 * Immutable audit entry record, where TaskId may be null and Metadata maps strings to strings.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record AuditResponse(Guid Id, string Action, string ActorId, Guid? TaskId, string RequestId, string IdempotencyKey, DateTimeOffset OccurredAt, IReadOnlyDictionary<string, string> Metadata);
