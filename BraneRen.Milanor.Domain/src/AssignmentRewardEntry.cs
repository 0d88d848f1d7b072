/*
 * Immutable reward amount in a currency for a stage, with a status and creation time; SettledAt
 * defaults to null when omitted.
 */
namespace BraneRen.Milanor.Domain;

public sealed record AssignmentRewardEntry(
    Guid Id,
    string StageKey,
    decimal Amount,
    string Currency,
    RewardEntryStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SettledAt = null);
