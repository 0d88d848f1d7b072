/*
 * Validates a task's reward settings and prices quantities against price tiers. Normalize checks
 * the budget cap, then the staged or per-unit rules chosen by Mode, and returns a copy with stages
 * ordered by Sequence and tiers by FromQuantity. ComputeTieredAmount prices a quantity across the
 * tiers in ascending order.
 */
namespace BraneRen.Milanor.Domain;

/// <summary>任务奖励方式的不可变值。</summary>
public sealed record RewardPolicy(
    RewardMode Mode = RewardMode.None,
    decimal? BudgetCap = null,
    IReadOnlyList<RewardStage>? Stages = null,
    IReadOnlyList<RewardTier>? Tiers = null)
{
    public static RewardPolicy None { get; } = new(RewardMode.None);

    /// <summary>
    /// A null Stages reads as empty, so the checks below need no null test.
    /// </summary>
    public IReadOnlyList<RewardStage> StageList => Stages ?? Array.Empty<RewardStage>();

    public IReadOnlyList<RewardTier> TierList => Tiers ?? Array.Empty<RewardTier>();

    public RewardPolicy Normalize()
    {
        // A null cap passes; only a cap that is set to zero or less is rejected.
        if (BudgetCap is <= 0)
        {
            throw new DomainValidationException("奖励预算上限需要大于 0。");
        }

        if (Mode == RewardMode.Staged)
        {
            if (StageList.Count == 0)
            {
                throw new DomainValidationException("分阶段奖励至少需要一个阶段。");
            }

            // Keys compare ordinally, so "a" and "A" are separate stages.
            var duplicate = StageList.GroupBy(stage => stage.Key, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicate is not null)
            {
                throw new DomainValidationException($"奖励阶段 key「{duplicate.Key}」重复了。");
            }

            foreach (var stage in StageList)
            {
                if (string.IsNullOrWhiteSpace(stage.Key))
                {
                    throw new DomainValidationException("请填写奖励阶段 key。");
                }

                if (stage.Amount < 0)
                {
                    throw new DomainValidationException("奖励阶段金额不能为负数。");
                }

                if (stage.AmountType is not ("fixed" or "percent"))
                {
                    throw new DomainValidationException($"不支持的奖励计算方式「{stage.AmountType}」。");
                }
            }

            // Fixed stages have no cap here; only percent amounts must total at most 100, e.g. 60
            // and 40 pass, 60 and 50 fail.
            var percentStages = StageList.Where(stage => stage.AmountType == "percent").ToArray();
            if (percentStages.Length > 0 && percentStages.Sum(stage => stage.Amount) > 100m)
            {
                throw new DomainValidationException("按比例分配的奖励阶段合计不能超过 100%。");
            }
        }

        if (Mode == RewardMode.PerUnit)
        {
            if (TierList.Count == 0)
            {
                throw new DomainValidationException("按件计价需要至少一个价格档位。");
            }

            // Tiers must cover quantities from 1 with no gap or overlap, and expected holds the
            // next required FromQuantity, e.g. 1–5 then 6–open passes, 1–5 then 7–10 fails.
            var ordered = TierList.OrderBy(tier => tier.FromQuantity).ToArray();
            var expected = 1;
            foreach (var tier in ordered)
            {
                if (tier.FromQuantity != expected)
                {
                    throw new DomainValidationException("价格档位必须从 1 开始且区间连续。");
                }

                if (tier.UnitAmount < 0)
                {
                    throw new DomainValidationException("档位单价不能为负数。");
                }

                if (tier.ToQuantity is int to && to < tier.FromQuantity)
                {
                    throw new DomainValidationException("档位上限不能小于下限。");
                }

                if (tier.ToQuantity is null)
                {
                    if (tier != ordered[^1])
                    {
                        throw new DomainValidationException("只有最后一档价格可以不设上限。");
                    }

                    // An open-ended tier covers every quantity above its start, so no later tier
                    // is checked.
                    break;
                }

                expected = tier.ToQuantity.Value + 1;
            }
        }

        // Sorting runs in every mode, and empty lists are stored as null, so an empty list and a
        // missing list normalize alike.
        return this with
        {
            Stages = StageList.Count == 0 ? null : StageList.OrderBy(stage => stage.Sequence).ToArray(),
            Tiers = TierList.Count == 0 ? null : TierList.OrderBy(tier => tier.FromQuantity).ToArray()
        };
    }

    /// <summary>
    /// Each tier bills the part of the quantity from FromQuantity-1 up to its ToQuantity, e.g.
    /// tiers 1–10 at 2 and 11–open at 1.5 with quantity 12.5 give 10×2 + 2.5×1.5 = 23.75.
    /// </summary>
    public static decimal ComputeTieredAmount(IReadOnlyList<RewardTier> tiers, decimal quantity)
    {
        if (quantity <= 0 || tiers.Count == 0)
        {
            return 0;
        }

        decimal total = 0;
        foreach (var tier in tiers.OrderBy(item => item.FromQuantity))
        {
            var lowerBound = tier.FromQuantity - 1;
            // The tiers are in ascending order, so once the quantity is at or below a tier's
            // start, no later tier can apply.
            if (quantity <= lowerBound)
            {
                break;
            }

            var upperBound = tier.ToQuantity ?? int.MaxValue;
            var billed = Math.Min(quantity, upperBound) - lowerBound;
            if (billed <= 0)
            {
                continue;
            }

            total += billed * tier.UnitAmount;
        }

        // decimal.Round with two places rounds midpoints to even.
        return decimal.Round(total, 2);
    }
}
