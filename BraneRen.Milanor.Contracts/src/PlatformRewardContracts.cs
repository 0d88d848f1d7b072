/*
 * Declares reward rule records: a response holding every rule field, plus create-or-update and
 * enable-toggle requests.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>Owner-facing reward rule.</summary>
public sealed record PlatformRewardRuleResponse(
    Guid Id,
    string EventType,
    decimal Amount,
    string Currency,
    string Title,
    bool Enabled,
    int PerActorLimit,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Unset optional members are null, and unlike the response this request carries no per-actor
/// limit.
/// </summary>
public sealed record UpsertPlatformRewardRuleRequest(
    string EventType,
    decimal Amount,
    string? Currency = null,
    string? Title = null,
    bool? Enabled = null);

public sealed record SetPlatformRewardRuleEnabledRequest(bool Enabled);
