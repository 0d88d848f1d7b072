using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 提现申请
/// </summary>
public class ReferralWithdrawals
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 申请人
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 申请金额
    /// </summary>
    public decimal AmountCny { get; set; }

    /// <summary>
    /// alipay / bank
    /// </summary>
    public string Channel { get; set; } = null!;

    /// <summary>
    /// 账户标识
    /// </summary>
    public string Account { get; set; } = null!;

    /// <summary>
    /// Pending / Approved / Rejected
    /// </summary>
    public string Status { get; set; } = null!;

    /// <summary>
    /// 打款状态
    /// </summary>
    public string? PayoutStatus { get; set; }

    /// <summary>
    /// 转账单号 / 第三方支付回执
    /// </summary>
    public string? PayoutReference { get; set; }

    /// <summary>
    /// Application time. Review and payout are separate steps with their own times, ProcessedAt and
    /// PaidAt, and both are nullable.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 审核时间
    /// </summary>
    public DateTime? ProcessedAt { get; set; }

    /// <summary>
    /// 打款时间
    /// </summary>
    public DateTime? PaidAt { get; set; }

    public virtual Users User { get; set; } = null!;

    /// <summary>
    /// Earning rows this withdrawal draws from. AmountCny is the requested total.
    /// </summary>
    public virtual ICollection<WithdrawalAllocations> WithdrawalAllocations { get; set; } = new List<WithdrawalAllocations>();
}
