/*
 * Immutable named task event with its actor, time and string key-value data.
 */
namespace BraneRen.Milanor.Domain;

public sealed record TaskEvent(
    string Name,
    string ActorId,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string> Data
);
