using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 客户端计数汇总表（按 日+用户+许可证+度量类型+单位 预聚合）
/// </summary>
public class UsageCounters
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 统计日（UTC+8）
    /// </summary>
    public DateOnly StatDate { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// 用户Id
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 度量类型: Token/Request/Cost/Count
    /// </summary>
    public string MeasureKind { get; set; } = null!;

    /// <summary>
    /// 计量单位编码
    /// </summary>
    public string UnitCode { get; set; } = null!;

    /// <summary>
    /// 请求总数
    /// </summary>
    public long RequestCount { get; set; }

    /// <summary>
    /// 成功请求数
    /// </summary>
    public long SuccessCount { get; set; }

    /// <summary>
    /// 失败请求数
    /// </summary>
    public long FailureCount { get; set; }

    /// <summary>
    /// 客户端取消请求数
    /// </summary>
    public long CanceledCount { get; set; }

    /// <summary>
    /// 缓存命中数
    /// </summary>
    public long CachedCount { get; set; }

    /// <summary>
    /// 总Token数
    /// </summary>
    public long TotalTokens { get; set; }

    /// <summary>
    /// 已付金额
    /// </summary>
    public decimal PaidAmount { get; set; }

    /// <summary>
    /// 折合费用
    /// </summary>
    public decimal TotalCost { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Unit named by UnitCode. Rows are pre-aggregated per day, licence, user, MeasureKind and
    /// unit, so each such key maps to a single row.
    /// </summary>
    public virtual BillingUnits UnitCodeNavigation { get; set; } = null!;

    /// <summary>
    /// Counting user. StatDate here is the UTC+8 day.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
