using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 模块配置参数清单表
/// </summary>
public class ModuleConfigParameters
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 业务模块ID
    /// </summary>
    public string BusinessModuleId { get; set; } = null!;

    /// <summary>
    /// 参数键
    /// </summary>
    public string ParameterKey { get; set; } = null!;

    /// <summary>
    /// 参数显示名称
    /// </summary>
    public string DisplayName { get; set; } = null!;

    /// <summary>
    /// 数据类型
    /// </summary>
    public string ValueType { get; set; } = null!;

    /// <summary>
    /// 默认值(JSON)
    /// </summary>
    public string DefaultValueJson { get; set; } = null!;

    /// <summary>
    /// 参数分类
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// 参数描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Owning module. Every parameter needs one, and DefaultValueJson is required, so each
    /// parameter carries a default value to fall back on.
    /// </summary>
    public virtual BusinessModules BusinessModule { get; set; } = null!;
}
