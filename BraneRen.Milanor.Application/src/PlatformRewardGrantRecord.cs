/*
 * Immutable record of one reward amount granted to an actor under a rule.
 */
namespace BraneRen.Milanor.Application;

public sealed record PlatformRewardGrantRecord(
    Guid Id,
    Guid RuleId,
    string EventType,
    string RuleTitle,
    string ActorId,
    Guid? TaskId,
    decimal Amount,
    string Currency,
    DateTimeOffset GrantedAt);
