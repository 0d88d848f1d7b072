using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 余额流水（只增不改，买/耗/赠/退都在这里）
/// </summary>
public class BillingTransactions
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 用户
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// 计量单位编码
    /// </summary>
    public string UnitCode { get; set; } = null!;

    /// <summary>
    /// 方向: 1=收入(入账) 2=支出(扣款)
    /// </summary>
    public short Direction { get; set; }

    /// <summary>
    /// 以 UnitCode 计的数量（始终正数）
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// 操作时面值快照
    /// </summary>
    public decimal? FaceValueCnySnapshot { get; set; }

    /// <summary>
    /// 折合人民币金额
    /// </summary>
    public decimal? AmountCny { get; set; }

    /// <summary>
    /// 积分分摊的人民币值(非积分单位为 NULL)
    /// </summary>
    public decimal? AllocatedCny { get; set; }

    /// <summary>
    /// 操作前余额
    /// </summary>
    public decimal BalanceBefore { get; set; }

    /// <summary>
    /// 操作后余额
    /// </summary>
    public decimal BalanceAfter { get; set; }

    /// <summary>
    /// 来源标签: LlmRequest / Recharge / Admin / Promo / Refund / Welcome...
    /// </summary>
    public string Source { get; set; } = null!;

    /// <summary>
    /// 来源关联Id
    /// </summary>
    public Guid? SourceId { get; set; }

    /// <summary>
    /// 说明（客服/审计可读）
    /// </summary>
    public string? Remark { get; set; }

    /// <summary>
    /// 操作人 UserId
    /// </summary>
    public Guid? OperatorId { get; set; }

    /// <summary>
    /// Entry time, with no UpdatedAt because rows are only appended. Example: a spend with
    /// Direction 2 and Amount 3 on BalanceBefore 10 gives BalanceAfter 7.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Unit of Amount, BalanceBefore and BalanceAfter, found by UnitCode.
    /// </summary>
    public virtual BillingUnits UnitCodeNavigation { get; set; } = null!;

    /// <summary>
    /// User whose balance moved. OperatorId is separate and may name another user.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
