/*
 * Describes a business module identified by a string BusinessModuleId, which is assigned rather
 * than generated. The module is the hub that prompts, request logs, config parameters, product
 * events, prompt layers, tool invocations, daily rollups and per-license grants point to.
 * UserInfoSchema and AgentProfileSchema hold optional schema text, and IsActive is a flag stored
 * with the row.
 */
using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 业务模块表
/// </summary>
public class BusinessModules
{
    /// <summary>
    /// 主键ID
    /// </summary>
    public string BusinessModuleId { get; set; } = null!;

    /// <summary>
    /// 模块名称
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// 模块描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 模块版本
    /// </summary>
    public string Version { get; set; } = null!;

    /// <summary>
    /// 作者
    /// </summary>
    public string Author { get; set; } = null!;

    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// 用户信息结构定义
    /// </summary>
    public string? UserInfoSchema { get; set; }

    /// <summary>
    /// 代理配置结构定义
    /// </summary>
    public string? AgentProfileSchema { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Published prompt versions; each one requires a module.
    /// </summary>
    public virtual ICollection<BusinessPrompts> BusinessPrompts { get; set; } = new List<BusinessPrompts>();

    /// <summary>
    /// Request logs whose optional BusinessModuleId matches; requests with no module are left out.
    /// </summary>
    public virtual ICollection<LlmRequests> LlmRequests { get; set; } = new List<LlmRequests>();

    /// <summary>
    /// Parameter definitions owned by the module, each with a required module reference.
    /// </summary>
    public virtual ICollection<ModuleConfigParameters> ModuleConfigParameters { get; set; } = new List<ModuleConfigParameters>();

    public virtual ICollection<ProductEvents> ProductEvents { get; set; } = new List<ProductEvents>();

    /// <summary>
    /// Only layers whose OwnerBusinessModuleId is set belong here; shared layers leave it null.
    /// </summary>
    public virtual ICollection<PromptLayers> PromptLayers { get; set; } = new List<PromptLayers>();

    public virtual ICollection<ToolInvocations> ToolInvocations { get; set; } = new List<ToolInvocations>();

    /// <summary>
    /// Rollup rows require a module, so every daily rollup row belongs to exactly one module.
    /// </summary>
    public virtual ICollection<UsageDailyRollup> UsageDailyRollup { get; set; } = new List<UsageDailyRollup>();

    /// <summary>
    /// Per-license grants of this module, linked through UserModules.BusinessModuleId.
    /// </summary>
    public virtual ICollection<UserModules> UserModules { get; set; } = new List<UserModules>();
}
