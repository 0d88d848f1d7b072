/*
 * Stores one immutable-looking snapshot of a prompt layer: a numbered version with JSON content
 * and its hash, owned by a PromptLayers row through LayerId.
 */
using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 层版本快照表
/// </summary>
public class PromptLayerVersions
{
    /// <summary>
    /// 主键
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 归属 FK
    /// </summary>
    public int LayerId { get; set; }

    /// <summary>
    /// 版本号
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// 结构化 JSON 内容
    /// </summary>
    public string ContentJson { get; set; } = null!;

    /// <summary>
    /// 内容指纹
    /// </summary>
    public string ContentHash { get; set; } = null!;

    /// <summary>
    /// Optional free-text note for this version.
    /// </summary>
    public string? ChangeNote { get; set; }

    public Guid? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// A version row may be shared by many BusinessPrompts, and each of these three collections
    /// matches one slot: content, function or rule.
    /// </summary>
    public virtual ICollection<BusinessPrompts> BusinessPromptsContentLayerVersion { get; set; } = new List<BusinessPrompts>();

    public virtual ICollection<BusinessPrompts> BusinessPromptsFunctionLayerVersion { get; set; } = new List<BusinessPrompts>();

    public virtual ICollection<BusinessPrompts> BusinessPromptsRuleLayerVersion { get; set; } = new List<BusinessPrompts>();

    /// <summary>
    /// Requests that recorded this version as their SystemPromptVersionId.
    /// </summary>
    public virtual ICollection<LlmRequests> LlmRequests { get; set; } = new List<LlmRequests>();

    /// <summary>
    /// The owning layer; its CurrentVersionId selects which of its versions is live.
    /// </summary>
    public virtual PromptLayers Layer { get; set; } = null!;
}
