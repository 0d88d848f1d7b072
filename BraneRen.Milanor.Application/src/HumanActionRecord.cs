using System.Text.Json;

namespace BraneRen.Milanor.Application;

/// <summary>
/// 人工行动记录 —— 人工干预的请求、状态和结果。
/// </summary>
public sealed record HumanActionRecord(
    Guid Id,
    Guid? TaskId,
    Guid? AgentRunId,
    string RequestedBy,
    string ActionType,
    string PayloadJson,
    string Status,
    string AssignedActorId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? CompletedAt,
    string ResultJson);
