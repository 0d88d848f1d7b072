/*
 * Entity for one share of a referral withdrawal drawn from a single earning row, pairing the two
 * ids with the amount taken and navigations to both rows.
 */
using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 提现与来源收益的明细分配，防止重复提取同一收益行。
/// </summary>
public class WithdrawalAllocations
{
    public Guid WithdrawalId { get; set; }

    public Guid EarningId { get; set; }

    /// <summary>
    /// 该收益行贡献的正人民币金额。
    /// </summary>
    public decimal AmountCny { get; set; }

    public DateTime CreatedAt { get; set; }

    public virtual ReferralEarnings Earning { get; set; } = null!;

    public virtual ReferralWithdrawals Withdrawal { get; set; } = null!;
}
