using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 统一统计词典表
/// </summary>
public class ReportMetricDefinitions
{
    /// <summary>
    /// 指标编码
    /// </summary>
    public string MetricCode { get; set; } = null!;

    /// <summary>
    /// 显示名
    /// </summary>
    public string DisplayName { get; set; } = null!;

    /// <summary>
    /// 描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 公式描述
    /// </summary>
    public string Formula { get; set; } = null!;

    /// <summary>
    /// 查询键(用于对账)
    /// </summary>
    public string QueryKey { get; set; } = null!;

    /// <summary>
    /// 定义版本
    /// </summary>
    public int DefinitionVersion { get; set; }

    /// <summary>
    /// 来源表
    /// </summary>
    public string? SourceTable { get; set; }

    /// <summary>
    /// 分母(比率)
    /// </summary>
    public string? Denominator { get; set; }

    /// <summary>
    /// 单位
    /// </summary>
    public string? Unit { get; set; }

    /// <summary>
    /// TimeBasis
    /// </summary>
    public string TimeBasis { get; set; } = null!;

    /// <summary>
    /// 聚合方式
    /// </summary>
    public string? AggregationKind { get; set; }

    /// <summary>
    /// 展示顺序
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
