namespace BraneRen.Core.Evaluation;

/// <summary>
/// 行迹治理操作审计记录。
/// </summary>
public sealed record BraneRenTraceGovernanceAudit(
    string EventType,
    string TenantId,
    string OwnerId,
    string Reason,
    string? LeaseId = null,
    DateTimeOffset? ExpiresAtUtc = null,
    int AffectedRecords = 0,
    long? QuotaBytes = null,
    long? CurrentBytes = null,
    long? IncomingBytes = null,
    long FencingToken = 0);
