/*
 * Immutable outbox entry with a serialized event payload for one aggregate, plus availability,
 * processed time, attempt count and last error.
 */
namespace BraneRen.Milanor.Application;

public sealed record OutboxRecord(
    Guid Id,
    string EventType,
    string AggregateType,
    Guid AggregateId,
    string PayloadJson,
    DateTimeOffset OccurredAt,
    DateTimeOffset? ProcessedAt,
    DateTimeOffset AvailableAt,
    int Attempts,
    string? LastError);
