/*
 * Immutable snapshot of one reward rule: event type, amount, currency, title, enabled flag,
 * per-actor limit and timestamps.
 */
namespace BraneRen.Milanor.Application;

public sealed record PlatformRewardRuleRecord(
    Guid Id,
    string EventType,
    decimal Amount,
    string Currency,
    string Title,
    bool Enabled,
    int PerActorLimit,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
