using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 用户活跃日表
/// </summary>
public class UserActivityDaily
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 统计日
    /// </summary>
    public DateOnly StatDate { get; set; }

    /// <summary>
    /// 用户ID(匿名为 NULL)
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// 事件流标识
    /// </summary>
    public string StreamId { get; set; } = null!;

    /// <summary>
    /// 客户端类型
    /// </summary>
    public string ClientType { get; set; } = null!;

    /// <summary>
    /// 已处理至的快照序号
    /// </summary>
    public long LastSnapshotSeq { get; set; }

    /// <summary>
    /// 是否新增
    /// </summary>
    public bool IsNew { get; set; }

    /// <summary>
    /// 登入数
    /// </summary>
    public int LoginCount { get; set; }

    /// <summary>
    /// 请求数
    /// </summary>
    public long RequestCount { get; set; }

    /// <summary>
    /// 工具调用数
    /// </summary>
    public long ToolCallCount { get; set; }

    /// <summary>
    /// 会话数
    /// </summary>
    public int SessionCount { get; set; }

    /// <summary>
    /// 轮次数
    /// </summary>
    public int TurnCount { get; set; }

    /// <summary>
    /// 活跃分钟数
    /// </summary>
    public int ActiveMinutes { get; set; }

    /// <summary>
    /// 当日首次出现时间
    /// </summary>
    public DateTime? FirstSeenAt { get; set; }

    /// <summary>
    /// 当日最后出现时间
    /// </summary>
    public DateTime? LastSeenAt { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Nullable for anonymous use, so rows are told apart by StatDate and StreamId rather than by
    /// user alone. LastSnapshotSeq records how far snapshots were applied, and a snapshot at or
    /// below it has already been counted.
    /// </summary>
    public virtual Users? User { get; set; }
}
