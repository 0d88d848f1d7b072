using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 冻结/预留（占位，防止并发超扣）
/// </summary>
public class BillingHolds
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 幂等/关联的请求ID
    /// </summary>
    public string RequestId { get; set; } = null!;

    /// <summary>
    /// 用户
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// 计量单位
    /// </summary>
    public string UnitCode { get; set; } = null!;

    /// <summary>
    /// 冻结的模型单位数量
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// 暂按CNY冻结
    /// </summary>
    public decimal AmountCny { get; set; }

    /// <summary>
    /// Pending / Settled / Released / Expired
    /// </summary>
    public string Status { get; set; } = null!;

    /// <summary>
    /// 持有过期时间（防孤儿冻结）
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Creation time. Of the times on a hold, only SettledAt is nullable, so every hold has a
    /// creation time and an expiry from the start.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 结算时间
    /// </summary>
    public DateTime? SettledAt { get; set; }

    /// <summary>
    /// 来源（Chat/Prompt/Embedding...）
    /// </summary>
    public string Source { get; set; } = null!;

    /// <summary>
    /// 上下文快照（结算凭据）
    /// </summary>
    public string? ContextJson { get; set; }

    /// <summary>
    /// 预占时面值快照
    /// </summary>
    public decimal FaceValueCnySnapshot { get; set; }

    /// <summary>
    /// Unit named by UnitCode, the unit that Amount is counted in.
    /// </summary>
    public virtual BillingUnits UnitCodeNavigation { get; set; } = null!;

    /// <summary>
    /// User whose balance the hold reserves against. The null! initializer only silences the
    /// nullable warning.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
