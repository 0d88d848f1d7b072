using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 每日余额快照（留底）
/// </summary>
public class BillingBalanceSnapshots
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 快照日期
    /// </summary>
    public DateOnly SnapshotDate { get; set; }

    /// <summary>
    /// 截至点
    /// </summary>
    public DateTime CutoffAt { get; set; }

    /// <summary>
    /// 用户
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 计量单位
    /// </summary>
    public string UnitCode { get; set; } = null!;

    /// <summary>
    /// 当期余额
    /// </summary>
    public decimal Balance { get; set; }

    /// <summary>
    /// 累计收入
    /// </summary>
    public decimal TotalIn { get; set; }

    /// <summary>
    /// 累计支出
    /// </summary>
    public decimal TotalOut { get; set; }

    /// <summary>
    /// 累计流水条数
    /// </summary>
    public long TransactionCount { get; set; }

    /// <summary>
    /// 快照时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Unit row for UnitCode. The null! initializer only silences the nullable warning; the
    /// property stays null until the unit is loaded or assigned.
    /// </summary>
    public virtual BillingUnits UnitCodeNavigation { get; set; } = null!;

    /// <summary>
    /// Owning user for UserId, under the same null! rule.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
