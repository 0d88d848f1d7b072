/*
 * Record of one audited action: tenant, actor, action, resource and outcome, with optional data
 * and time.
 */
namespace BraneRen.Core.Operations;

public sealed record ComplianceAuditEvent(
    string TenantId,
    string ActorId,
    string Action,
    string Resource,
    string Outcome,
    IReadOnlyDictionary<string, string>? Data = null,
    DateTimeOffset? OccurredAtUtc = null);
