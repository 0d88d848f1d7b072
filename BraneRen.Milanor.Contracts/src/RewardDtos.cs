/*
 * Immutable records describing a reward policy with its stages and quantity tiers, plus the
 * response shape for one reward entry.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record RewardStageDto(
    string Key,
    string Name,
    int Sequence,
    string Trigger = "DeliveryAccepted",
    decimal Amount = 0m,
    string AmountType = "fixed",
    string? RequiredArtifactKey = null,
    string ReleaseMode = "auto");

public sealed record RewardTierDto(
    int FromQuantity,
    int? ToQuantity,
    decimal UnitAmount);

/// <summary>
/// Stages and Tiers default to null, not empty lists, so readers must check for null.
/// </summary>
public sealed record RewardPolicyDto(
    string Mode = "None",
    decimal? BudgetCap = null,
    IReadOnlyList<RewardStageDto>? Stages = null,
    IReadOnlyList<RewardTierDto>? Tiers = null);

/// <summary>
/// SettledAt stays null unless a value is given.
/// </summary>
public sealed record AssignmentRewardEntryResponse(
    Guid Id,
    string StageKey,
    decimal Amount,
    string Currency,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SettledAt = null);
