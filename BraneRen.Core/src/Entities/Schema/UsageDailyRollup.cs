using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 用户天级用量汇总表
/// </summary>
public class UsageDailyRollup
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 统计日
    /// </summary>
    public DateOnly StatDate { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string? LicenseKey { get; set; }

    /// <summary>
    /// 模型名称
    /// </summary>
    public string? ModelName { get; set; }

    /// <summary>
    /// 模型提供商
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// 操作类型: 1-对话 2-图像 3-嵌入 4-音频转录 5-视频生成 6-文本转语音
    /// </summary>
    public int OperationType { get; set; }

    /// <summary>
    /// 计量单位编码
    /// </summary>
    public string? UnitCode { get; set; }

    /// <summary>
    /// 客户端标识
    /// </summary>
    public string? ClientType { get; set; }

    /// <summary>
    /// 业务模块ID
    /// </summary>
    public string BusinessModuleId { get; set; } = null!;

    /// <summary>
    /// 维度位掩码
    /// </summary>
    public short GroupingMask { get; set; }

    /// <summary>
    /// 度量类型: Token/Request/Cost/Count
    /// </summary>
    public string MeasureKind { get; set; } = null!;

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
    /// 输入Token总数
    /// </summary>
    public long InputTokens { get; set; }

    /// <summary>
    /// 输出Token总数
    /// </summary>
    public long OutputTokens { get; set; }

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
    /// 钱包(余额/积分)消耗
    /// </summary>
    public decimal CashCost { get; set; }

    /// <summary>
    /// 单位成本
    /// </summary>
    public decimal UnitCost { get; set; }

    /// <summary>
    /// 耗时 ms 求和
    /// </summary>
    public long SumLatencyMs { get; set; }

    /// <summary>
    /// 耗时采样数
    /// </summary>
    public long LatencyMsCount { get; set; }

    /// <summary>
    /// 首 token 时间 ms 求和
    /// </summary>
    public long FirstTokenMsSum { get; set; }

    /// <summary>
    /// 首 token 时间采样数
    /// </summary>
    public long FirstTokenMsCount { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Required module. Every rollup row has a BusinessModuleId, while model, provider, unit,
    /// licence and client type may be null.
    /// </summary>
    public virtual BusinessModules BusinessModule { get; set; } = null!;

    /// <summary>
    /// Unit row named by UnitCode.
    /// </summary>
    public virtual BillingUnits UnitCodeNavigation { get; set; } = null!;

    /// <summary>
    /// Averages come from sum and count pairs. Example: SumLatencyMs 1500 over LatencyMsCount 3
    /// gives 500 ms, and FirstTokenMsSum and FirstTokenMsCount work the same way. Merging rows adds
    /// sums and counts, so 1500/3 and 700/1 give 2200/4, which is 550 ms, not the mean of the two
    /// averages. A count of 0 means no samples and no average.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
