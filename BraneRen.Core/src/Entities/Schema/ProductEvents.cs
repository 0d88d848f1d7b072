using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 产品事件日志表
/// </summary>
public class ProductEvents
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 事件名称
    /// </summary>
    public string EventName { get; set; } = null!;

    /// <summary>
    /// 用户Id
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// 许可证
    /// </summary>
    public string? LicenseKey { get; set; }

    /// <summary>
    /// 业务模块Id
    /// </summary>
    public string? BusinessModuleId { get; set; }

    /// <summary>
    /// 客户端类型
    /// </summary>
    public string? ClientType { get; set; }

    /// <summary>
    /// 客户端版本
    /// </summary>
    public string? ClientVersion { get; set; }

    /// <summary>
    /// 事件属性（JSON）
    /// </summary>
    public string? PropertiesJson { get; set; }

    /// <summary>
    /// 事件发生本地时间
    /// </summary>
    public DateTime OccurredAt { get; set; }

    /// <summary>
    /// 统计日（UTC+8)
    /// </summary>
    public DateOnly StatDate { get; set; }

    /// <summary>
    /// 事件流类型
    /// </summary>
    public string StreamKind { get; set; } = null!;

    /// <summary>
    /// 事件流标识
    /// </summary>
    public string StreamId { get; set; } = null!;

    /// <summary>
    /// 流内事件序列号(旧端为 NULL)
    /// </summary>
    public long? Seq { get; set; }

    /// <summary>
    /// Nullable, because an event may carry no module.
    /// </summary>
    public virtual BusinessModules? BusinessModule { get; set; }

    /// <summary>
    /// Nullable user. StatDate follows UTC+8, so an event at 23:30 UTC falls on the next day's
    /// StatDate, at 07:30 local time.
    /// </summary>
    public virtual Users? User { get; set; }
}
