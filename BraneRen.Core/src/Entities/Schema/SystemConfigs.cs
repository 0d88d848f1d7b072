using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 系统配置表
/// </summary>
public class SystemConfigs
{
    /// <summary>
    /// 配置键
    /// </summary>
    public string Key { get; set; } = null!;

    /// <summary>
    /// 配置值
    /// </summary>
    public string Value { get; set; } = null!;

    /// <summary>
    /// 描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
