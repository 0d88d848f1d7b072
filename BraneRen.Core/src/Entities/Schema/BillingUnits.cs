/*
 * Describes one metering unit, keyed by the string Code, that the billing and usage rows
 * (balances, snapshots, holds, prices, transactions, usage counters, daily rollups) point to
 * through their UnitCode and UnitCodeNavigation. FaceValueCny converts one unit into CNY and is
 * nullable, so anything converting must handle a unit with no face value. DecimalScale,
 * DeductOrder and the two switches configure the unit rather than hold any balance.
 */
using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 计量单位（维度定义）
/// </summary>
public class BillingUnits
{
    /// <summary>
    /// 编码（CNY/PROMPT/COMPLETION/CACHED/POINT...）
    /// </summary>
    public string Code { get; set; } = null!;

    /// <summary>
    /// 显示名
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Token/Request/Count/Cost(钱)/Point(积分)
    /// </summary>
    public string Kind { get; set; } = null!;

    /// <summary>
    /// 面值：该单位"1个单位"等值多少人民币
    /// </summary>
    public decimal? FaceValueCny { get; set; }

    /// <summary>
    /// 小数位
    /// </summary>
    public short DecimalScale { get; set; }

    /// <summary>
    /// 扣减先后顺序
    /// </summary>
    public int DeductOrder { get; set; }

    /// <summary>
    /// 是否参与扣减（总开关）
    /// </summary>
    public bool IsSpendable { get; set; }

    /// <summary>
    /// 是否可充值（总开关）
    /// </summary>
    public bool IsRechargeable { get; set; }

    /// <summary>
    /// 后台排序
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// 备注
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Every inverse collection starts as an empty List, so a new unit can be enumerated without a
    /// null check.
    /// </summary>
    public virtual ICollection<BillingBalanceSnapshots> BillingBalanceSnapshots { get; set; } = new List<BillingBalanceSnapshots>();

    public virtual ICollection<BillingBalances> BillingBalances { get; set; } = new List<BillingBalances>();

    public virtual ICollection<BillingHolds> BillingHolds { get; set; } = new List<BillingHolds>();

    /// <summary>
    /// BillingPrices links to a unit twice, so this collection is the inverse of the optional
    /// BillingPrices.BillingUnits navigation.
    /// </summary>
    public virtual ICollection<BillingPrices> BillingPricesBillingUnits { get; set; } = new List<BillingPrices>();

    /// <summary>
    /// This collection is the inverse of the required BillingPrices.UnitCodeNavigation; a price row
    /// can show up in both collections.
    /// </summary>
    public virtual ICollection<BillingPrices> BillingPricesUnitCodeNavigation { get; set; } = new List<BillingPrices>();

    public virtual ICollection<BillingTransactions> BillingTransactions { get; set; } = new List<BillingTransactions>();

    public virtual ICollection<UsageCounters> UsageCounters { get; set; } = new List<UsageCounters>();

    /// <summary>
    /// Rollup rows keep UnitCode nullable, so rollups without a unit never appear in this
    /// collection.
    /// </summary>
    public virtual ICollection<UsageDailyRollup> UsageDailyRollup { get; set; } = new List<UsageDailyRollup>();
}
