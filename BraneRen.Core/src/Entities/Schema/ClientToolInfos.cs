using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// AI可用工具表
/// </summary>
public class ClientToolInfos
{
    /// <summary>
    /// 主键
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 工具名称
    /// </summary>
    public string ToolName { get; set; } = null!;

    /// <summary>
    /// 工具描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 参数Schema (JSON)
    /// </summary>
    public string? ParametersSchema { get; set; }

    /// <summary>
    /// 来源 (Browser/Server/Client)
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// 版本号
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// 是否可用
    /// </summary>
    public bool IsAvailable { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
