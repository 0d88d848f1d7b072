using System;
using System.Collections.Generic;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 事件流入库游标水位表
/// </summary>
public class EventIngestCursors
{
    /// <summary>
    /// 流标识: kind|userid|deviceid|reportid
    /// </summary>
    public string StreamId { get; set; } = null!;

    /// <summary>
    /// ClientSnapshot/ActivityEvent/ProductEvent/ToolInvocation
    /// </summary>
    public string StreamKind { get; set; } = null!;

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// 许可证 (由上报体自带)
    /// </summary>
    public string? LicenseKey { get; set; }

    /// <summary>
    /// 客户端类型
    /// </summary>
    public string ClientType { get; set; } = null!;

    /// <summary>
    /// 已收到的最大seq
    /// </summary>
    public long LastSeq { get; set; }

    /// <summary>
    /// 从1起连续到齐的最远seq
    /// </summary>
    public long ContiguousSeq { get; set; }

    /// <summary>
    /// 窗口内去重: seq->入库时刻(滚动清理)
    /// </summary>
    public string? ActivityReceiptsJson { get; set; }

    /// <summary>
    /// 本机接收最后活动时间
    /// </summary>
    public DateTime? LastReceivedAt { get; set; }

    /// <summary>
    /// 客户端本地事件时间(健康观测)
    /// </summary>
    public DateTime? LastClientAt { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间(判 FRESH/SLOW/STALE)
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Gaps found in this stream. Example: with LastSeq 10 and ContiguousSeq 6, seq 7 to 9 are not
    /// all in yet, and a gap row may record them.
    /// </summary>
    public virtual ICollection<EventIngestGaps> EventIngestGaps { get; set; } = new List<EventIngestGaps>();

    /// <summary>
    /// Nullable, because UserId may be absent when a report arrives without a known user.
    /// </summary>
    public virtual Users? User { get; set; }
}
