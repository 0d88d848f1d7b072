using System;

namespace BraneRen.Core.Attributes;

/// <summary>
/// 类型化配置项特性，用于在前端自动生成设置表单
/// Strongly-typed configuration parameter attribute for auto-generating frontend settings forms.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ModuleConfigParameterAttribute : Attribute
{
    /// <summary>中文显示名称（自动推断，可覆盖）/ Chinese display name (auto-inferred, overridable)</summary>
    public string? DisplayNameZh { get; set; }

    /// <summary>英文显示名称（自动推断，可覆盖）/ English display name (auto-inferred, overridable)</summary>
    public string? DisplayNameEn { get; set; }

    /// <summary>字段类型：url | string | number | int | boolean | password | select / Field type</summary>
    public string? FieldType { get; set; }

    /// <summary>是否必填 / Whether required</summary>
    public bool Required { get; set; }

    /// <summary>字段分类（运行参数/通信控制/认证授权/人格模型/高级选项）/ Field category</summary>
    public string? Category { get; set; }

    /// <summary>字段描述 / Field description</summary>
    public string? Description { get; set; }

    /// <summary>占位文本 / Placeholder text</summary>
    public string? Placeholder { get; set; }

    /// <summary>select 类型选项 JSON / Select options JSON</summary>
    public string? Options { get; set; }
}
