using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 提示词层主表(一条 = 一个提示词块;内容在 PromptLayerVersions)
/// </summary>
public class PromptLayers
{
    /// <summary>
    /// 主键
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 层代码(例 : Router.Rule / Router.Content.Greeting / BillingEmbed.Rule)
    /// </summary>
    public string LayerCode { get; set; } = null!;

    /// <summary>
    /// system / user
    /// </summary>
    public string LayerKind { get; set; } = null!;

    /// <summary>
    /// shared / module
    /// </summary>
    public string Scope { get; set; } = null!;

    /// <summary>
    /// Scope=module 时才填
    /// </summary>
    public string? OwnerBusinessModuleId { get; set; }

    /// <summary>
    /// 当前生效版本(指 PromptLayerVersions.Id)
    /// </summary>
    public int? CurrentVersionId { get; set; }

    /// <summary>
    /// 显示用名称
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Free-text description. Name is the required display label.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 是否为种子数据
    /// </summary>
    public bool IsSeed { get; set; }

    /// <summary>
    /// 停用层不参与拼装
    /// </summary>
    public bool IsActive { get; set; }

    public Guid? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    public Guid? UpdatedBy { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Set only when Scope is module. Shared layers leave it null.
    /// </summary>
    public virtual BusinessModules? OwnerBusinessModule { get; set; }

    /// <summary>
    /// All versions of this layer. CurrentVersionId picks the one in effect and may be null when
    /// none is.
    /// </summary>
    public virtual ICollection<PromptLayerVersions> PromptLayerVersions { get; set; } = new List<PromptLayerVersions>();
}
