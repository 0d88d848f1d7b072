namespace BraneRen.Core.Operations;

/// <summary>Stored form of a <see cref="ComplianceAuditEvent"/> returned by an audit store.</summary>
public sealed record ComplianceAuditRecord;

/// <summary>Outcome of an audit store's chain verification.</summary>
public sealed record AuditChainVerificationResult;
