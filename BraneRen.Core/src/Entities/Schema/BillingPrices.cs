using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 价格表
/// </summary>
public class BillingPrices
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 计量项编码
    /// </summary>
    public string MeterCode { get; set; } = null!;

    /// <summary>
    /// 模型匹配规则（LIKE）
    /// </summary>
    public string ModelPattern { get; set; } = null!;

    /// <summary>
    /// 计量单位编码
    /// </summary>
    public string UnitCode { get; set; } = null!;

    /// <summary>
    /// 计价币种单位
    /// </summary>
    public string CurrencyUnit { get; set; } = null!;

    /// <summary>
    /// 币种类型（冗余自BillingUnits.Kind,便于查询筛选）
    /// </summary>
    public string CurrencyKind { get; set; } = null!;

    /// <summary>
    /// 单价（每1单位计量，以CurrencyUnit计）
    /// </summary>
    public decimal PricePerUnit { get; set; }

    /// <summary>
    /// 价格生效时间
    /// </summary>
    public DateTime EffectiveFrom { get; set; }

    /// <summary>
    /// 价格失效时间（NULL = 当前有效）
    /// </summary>
    public DateTime? EffectiveTo { get; set; }

    /// <summary>
    /// 启用标记
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Optional second link to a unit row, listed on the unit side as BillingPricesBillingUnits. It
    /// may be null even when UnitCode is set.
    /// </summary>
    public virtual BillingUnits? BillingUnits { get; set; }

    /// <summary>
    /// Required link for UnitCode, listed on the unit side as BillingPricesUnitCodeNavigation. The
    /// null! initializer only silences the nullable warning.
    /// </summary>
    public virtual BillingUnits UnitCodeNavigation { get; set; } = null!;
}
