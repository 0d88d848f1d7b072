namespace BraneRen.Core.Evaluation;

/// <summary>
/// 行迹归档 Leader 租约审计记录。
/// </summary>
public sealed record BraneRenTraceLeaderLeaseAudit(
    string EventType,
    string LeaseId,
    string OwnerId,
    DateTimeOffset RecordedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string Reason = "",
    long FencingToken = 0);
