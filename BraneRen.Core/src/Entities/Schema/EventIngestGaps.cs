using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 事件流间隙登记表
/// </summary>
public class EventIngestGaps
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 所属流标识
    /// </summary>
    public string StreamId { get; set; } = null!;

    /// <summary>
    /// 冗余游标.StreamKind
    /// </summary>
    public string StreamKind { get; set; } = null!;

    /// <summary>
    /// 间隙起始seq(闭)
    /// </summary>
    public long GapFrom { get; set; }

    /// <summary>
    /// 间隙结束seq(闭); 开放间隙 = -1 且 resolution_status='open'
    /// </summary>
    public long GapTo { get; set; }

    /// <summary>
    /// 检出时间
    /// </summary>
    public DateTime DetectedAt { get; set; }

    /// <summary>
    /// 关闭时间
    /// </summary>
    public DateTime? ClosedAt { get; set; }

    /// <summary>
    /// open / closed
    /// </summary>
    public string ResolutionStatus { get; set; } = null!;

    /// <summary>
    /// SEQ_OUTDATED / TIMEOUT / LICENSE_INACTIVE / CLIENT_ABANDONED / BACKLOGGED
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// 备注
    /// </summary>
    public string? Note { get; set; }

    /// <summary>
    /// Owning cursor, matched by StreamId. Example: a closed gap with GapFrom 7 and GapTo 9 covers
    /// three seqs. An open gap has GapTo -1 and no upper bound yet.
    /// </summary>
    public virtual EventIngestCursors EventIngestCursors { get; set; } = null!;
}
