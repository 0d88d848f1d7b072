using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 推荐分成收益明细(每笔一行)
/// </summary>
public class ReferralEarnings
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 上级用户
    /// </summary>
    public Guid ReferrerUserId { get; set; }

    /// <summary>
    /// 下级用户(被推荐人)
    /// </summary>
    public Guid ReferredUserId { get; set; }

    /// <summary>
    /// 来源请求(llm_requests.Id)
    /// </summary>
    public Guid SourceRequestId { get; set; }

    /// <summary>
    /// 来源折合人民币金额
    /// </summary>
    public decimal SourceCny { get; set; }

    /// <summary>
    /// 分成比例
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>
    /// 归属人实得 = SourceCny * Rate
    /// </summary>
    public decimal EarnedCny { get; set; }

    public DateTime CreatedAt { get; set; }

    public virtual Users ReferredUser { get; set; } = null!;

    public virtual Users ReferrerUser { get; set; } = null!;

    /// <summary>
    /// Request the earning came from.
    /// </summary>
    public virtual LlmRequests SourceRequest { get; set; } = null!;

    /// <summary>
    /// Withdrawal allocations drawing on this earning. Example: SourceCny 2.00 at Rate 0.15 gives
    /// EarnedCny 0.30, which allocations can then draw on.
    /// </summary>
    public virtual ICollection<WithdrawalAllocations> WithdrawalAllocations { get; set; } = new List<WithdrawalAllocations>();
}
