using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 业务提示词清单表
/// </summary>
public class BusinessPrompts
{
    /// <summary>
    /// 主键ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 业务模块ID  FK
    /// </summary>
    public string BusinessModuleId { get; set; } = null!;

    /// <summary>
    /// 版本号
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// 规则层版本  FK
    /// </summary>
    public int RuleLayerVersionId { get; set; }

    /// <summary>
    /// 功能层版本（可选） FK
    /// </summary>
    public int? FunctionLayerVersionId { get; set; }

    /// <summary>
    /// 内容层版本  FK
    /// </summary>
    public int ContentLayerVersionId { get; set; }

    /// <summary>
    /// 拼装后渲染文本指纹
    /// </summary>
    public string RenderedHash { get; set; } = null!;

    /// <summary>
    /// 是否为该模块当前生效版本
    /// </summary>
    public bool IsCurrent { get; set; }

    /// <summary>
    /// 发布文案
    /// </summary>
    public string? ChangeNote { get; set; }

    /// <summary>
    /// 发布人  FK
    /// </summary>
    public Guid? PublishedBy { get; set; }

    /// <summary>
    /// 发布时间
    /// </summary>
    public DateTime PublishedAt { get; set; }

    /// <summary>
    /// Owning module, matched by BusinessModuleId.
    /// </summary>
    public virtual BusinessModules BusinessModule { get; set; } = null!;

    /// <summary>
    /// Required content layer version.
    /// </summary>
    public virtual PromptLayerVersions ContentLayerVersion { get; set; } = null!;

    /// <summary>
    /// Function layer version. It is null when FunctionLayerVersionId is null, so assembly must
    /// allow a prompt without a function layer.
    /// </summary>
    public virtual PromptLayerVersions? FunctionLayerVersion { get; set; }

    /// <summary>
    /// Requests that used this prompt version through BusinessPromptId.
    /// </summary>
    public virtual ICollection<LlmRequests> LlmRequests { get; set; } = new List<LlmRequests>();

    /// <summary>
    /// Rule layer version. It is required, so every published prompt carries both a rule layer and
    /// a content layer.
    /// </summary>
    public virtual PromptLayerVersions RuleLayerVersion { get; set; } = null!;
}
