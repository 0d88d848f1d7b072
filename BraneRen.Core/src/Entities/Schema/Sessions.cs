/*
 * Records a client session for a user under a license key and device, with running totals for
 * request count and CNY cost and a string Status.
 */
using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 会话表
/// </summary>
public class Sessions
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string LicenseKey { get; set; } = null!;

    /// <summary>
    /// 客户端设备ID
    /// </summary>
    public string DeviceId { get; set; } = null!;

    public string? DeviceName { get; set; }

    public string? ClientIp { get; set; }

    public string? UserAgent { get; set; }

    /// <summary>
    /// Counters are stored on the row, so whatever records a request must update them itself.
    /// </summary>
    public long RequestCount { get; set; }

    public decimal CostCny { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime LastActiveAt { get; set; }

    /// <summary>
    /// Nullable, so a session can exist without an expiry time.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    public string Status { get; set; } = null!;

    /// <summary>
    /// Links LicenseKey to the matching Authorizations row.
    /// </summary>
    public virtual Authorizations LicenseKeyNavigation { get; set; } = null!;

    public virtual Users User { get; set; } = null!;
}
