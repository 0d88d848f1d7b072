using System;

namespace BraneRen.Core.Entities.Schema;

/// <summary>
/// 工具调用记录表
/// </summary>
public class ToolInvocations
{
    /// <summary>
    /// 主键
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// 请求Id
    /// </summary>
    public string? RequestId { get; set; }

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
    /// 客户端会话Id
    /// </summary>
    public string? ClientSessionId { get; set; }

    /// <summary>
    /// 工具名称
    /// </summary>
    public string ToolName { get; set; } = null!;

    /// <summary>
    /// 工具来源
    /// </summary>
    public string? ToolSource { get; set; }

    /// <summary>
    /// 调用时间
    /// </summary>
    public DateTime InvokedAt { get; set; }

    /// <summary>
    /// 耗时（毫秒）
    /// </summary>
    public int? DurationMs { get; set; }

    /// <summary>
    /// Completed / Failed
    /// </summary>
    public string Status { get; set; } = null!;

    /// <summary>
    /// 错误码
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// 错误摘要
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 参数摘要
    /// </summary>
    public string? ArgumentSummary { get; set; }

    /// <summary>
    /// 事件流类型
    /// </summary>
    public string? StreamKind { get; set; }

    /// <summary>
    /// 事件流标识
    /// </summary>
    public string? StreamId { get; set; }

    /// <summary>
    /// 事件序列号
    /// </summary>
    public long? Seq { get; set; }

    /// <summary>
    /// Nullable module. UserId, LicenseKey and the stream fields are all optional, so a record can
    /// be stored even when the report names no user.
    /// </summary>
    public virtual BusinessModules? BusinessModule { get; set; }

    /// <summary>
    /// Nullable user. StreamKind, StreamId and Seq tie the call to an ingest cursor. Example: Seq 5
    /// on a cursor whose ContiguousSeq is 4 is the next seq that run is waiting for.
    /// </summary>
    public virtual Users? User { get; set; }
}
