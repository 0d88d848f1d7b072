using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 用户-业务模块授权表
/// </summary>
public class UserModules
{
    /// <summary>
    /// 许可证
    /// </summary>
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// 业务模块ID
    /// </summary>
    public string BusinessModuleId { get; set; } = null!;

    /// <summary>
    /// 模块名称
    /// </summary>
    public string ModuleName { get; set; } = null!;

    /// <summary>
    /// 版本
    /// </summary>
    public string ModuleVersion { get; set; } = null!;

    /// <summary>
    /// 启用状态
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// 授权时间
    /// </summary>
    public DateTime AuthorizedAt { get; set; }

    /// <summary>
    /// 过期时间
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Module granted. The grant stores its own ModuleName and ModuleVersion beside
    /// BusinessModuleId.
    /// </summary>
    public virtual BusinessModules BusinessModule { get; set; } = null!;

    /// <summary>
    /// Licence holding the grant. ExpiresAt is nullable, so a grant may carry no end time.
    /// </summary>
    public virtual Authorizations LicenseKeyNavigation { get; set; } = null!;
}
