namespace BraneRen.Core.Evaluation;

/// <summary>
/// 行迹归档 Leader 租约状态。
/// </summary>
public sealed record BraneRenTraceLeaderLeaseState(
    string LeaseId,
    string OwnerId,
    DateTimeOffset AcquiredAtUtc,
    DateTimeOffset ExpiresAtUtc,
    long FencingToken = 0);
