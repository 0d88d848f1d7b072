/*
 * Declares the task records for reward stages, claim rules and quantity-based reward tiers.
 * ClaimPolicy.Normalize checks a policy's settings against each other and returns the same
 * instance if every rule holds; otherwise it throws DomainValidationException with the message of
 * the first rule that fails.
 */
namespace BraneRen.Milanor.Domain;

public sealed record RewardStage(
    string Key,
    string Name,
    int Sequence,
    RewardStageTrigger Trigger,
    decimal Amount,
    string AmountType = "fixed",
    string? RequiredArtifactKey = null,
    string ReleaseMode = "auto");

public sealed record ClaimPolicy(
    ClaimMode Mode = ClaimMode.FirstCome,
    RepeatPolicy Repeat = RepeatPolicy.Once,
    int? SlotCapacity = null,
    int? PerPersonLimit = null,
    int ClaimCooldownMinutes = 0,
    int? MaxActivePerPerson = null,
    int ClaimTimeoutMinutes = 0,
    DateTimeOffset? OpensAt = null,
    DateTimeOffset? ClosesAt = null)
{
    public static ClaimPolicy Default { get; } = new();

    /// <summary>
    /// An unset capacity counts as one slot.
    /// </summary>
    public int EffectiveSlotCapacity => SlotCapacity ?? 1;

    public ClaimPolicy Normalize()
    {
        // The pattern "is < 1" is false for null, so unset limits skip these checks.
        if (SlotCapacity is < 1)
            throw new DomainValidationException("名额数量至少为 1。");

        if (PerPersonLimit is < 1)
            throw new DomainValidationException("每人上限至少为 1。");

        if (MaxActivePerPerson is < 1)
            throw new DomainValidationException("每人同时接取上限至少为 1。");

        if (ClaimCooldownMinutes < 0)
            throw new DomainValidationException("接取冷却时间不能为负数。");

        if (ClaimTimeoutMinutes < 0)
            throw new DomainValidationException("接取超时时间不能为负数。");

        // The order is checked only when both bounds are set, and equal times are rejected.
        if (OpensAt.HasValue && ClosesAt.HasValue && OpensAt.Value >= ClosesAt.Value)
            throw new DomainValidationException("接取开放时间必须早于截止时间。");

        // Once allows only a null or 1 capacity; for example, capacity 3 with Once throws.
        if (Repeat == RepeatPolicy.Once && SlotCapacity is > 1)
            throw new DomainValidationException("A single-assignment task cannot declare more than one slot.");

        if (Mode == ClaimMode.Assigned && Repeat != RepeatPolicy.Once)
            throw new DomainValidationException("运营指派的任务不支持重复接取。");

        if (Mode == ClaimMode.Contest && Repeat != RepeatPolicy.Once)
            throw new DomainValidationException("悬赏任务不支持每人重复接取。");

        // Runs for every mode: Normalize passes only when PerPersonLimit is null or 1, cooldown is
        // 0 and MaxActivePerPerson is null.
        if (PerPersonLimit is > 1 || ClaimCooldownMinutes > 0 || MaxActivePerPerson is not null)
            throw new DomainValidationException("该任务类型不支持每人上限和冷却时间。");

        return this;
    }
}

public sealed record RewardTier(
    int FromQuantity,
    int? ToQuantity,
    decimal UnitAmount);
