using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 用户身份标识表
/// </summary>
public class UserIdentities
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 用户Id
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 提供方
    /// </summary>
    public string Provider { get; set; } = null!;

    /// <summary>
    /// 标识值
    /// </summary>
    public string Identifier { get; set; } = null!;

    /// <summary>
    /// 是否已验证
    /// </summary>
    public bool IsVerified { get; set; }

    /// <summary>
    /// 验证时间
    /// </summary>
    public DateTime? VerifiedAt { get; set; }

    /// <summary>
    /// 密码/Token 等敏感凭据的哈希值
    /// </summary>
    public string? SecretHash { get; set; }

    /// <summary>
    /// 附加元信息（JSON）
    /// </summary>
    public string? MetadataJson { get; set; }

    /// <summary>
    /// 上次使用时间
    /// </summary>
    public DateTime? LastUsedAt { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Owning user. SecretHash is nullable, so identities without a password or token need none,
    /// and MetadataJson can be left empty.
    /// </summary>
    public virtual Users User { get; set; } = null!;
}
