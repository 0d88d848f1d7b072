using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 大语言模型表
/// </summary>
public class LlmModels
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 模型提供商
    /// </summary>
    public string Provider { get; set; } = null!;

    /// <summary>
    /// 模型系列名称
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// 显示名称
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// 模型描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 是否启用
    /// </summary>
    public bool? IsEnabled { get; set; }

    /// <summary>
    /// 排序权重
    /// </summary>
    public int? Priority { get; set; }

    /// <summary>
    /// 能力模式
    /// </summary>
    public string? CapabilityMode { get; set; }

    /// <summary>
    /// 功能特性标志位枚举 (JSON: ["Vision","Tool","JsonMode","Thinking","Stream"])
    /// </summary>
    public string CapabilitiesJson { get; set; } = null!;

    /// <summary>
    /// 模型是否需要开启思考模式
    /// </summary>
    public bool? ThinkingEnabled { get; set; }

    /// <summary>
    /// 最大上下文令牌数
    /// </summary>
    public int? MaxContextTokens { get; set; }

    /// <summary>
    /// 最大输出令牌数
    /// </summary>
    public int? MaxOutputTokens { get; set; }

    /// <summary>
    /// 附加HTTP请求头（JSON格式）
    /// </summary>
    public string? ExtraHeadersJson { get; set; }

    /// <summary>
    /// 附加请求体参数（JSON格式,用以对接不同服务商的参数差异）
    /// </summary>
    public string? ExtraBodyJson { get; set; }

    /// <summary>
    /// 预计产生费用(人民币)
    /// </summary>
    public decimal? BillingCostCny { get; set; }

    /// <summary>
    /// 预计扣除令牌数
    /// </summary>
    public decimal? BillingTokens { get; set; }

    /// <summary>
    /// Embedding 模型固定维度
    /// </summary>
    public int? EmbeddingDimension { get; set; }

    /// <summary>
    /// TTS 模型支持的 voice 选项(逗号分隔)
    /// </summary>
    public string? VoiceOptions { get; set; }

    /// <summary>
    /// image 模型支持的分辨率(WxH 形式,如 1024x1024)
    /// </summary>
    public string? ImageResolution { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}
