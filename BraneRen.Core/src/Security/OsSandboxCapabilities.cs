namespace BraneRen.Core.Security;

/// <summary>
/// EnforcesProcessTree is false when a caller leaves it out. RequiresLowConfidenceOptIn marks an
/// adapter whose isolation is host-configured rather than verified here.
/// </summary>
public sealed record OsSandboxCapabilities(
    OsSandboxKind Kind,
    bool Available,
    bool EnforcesFilesystem,
    bool EnforcesNetwork,
    string Reason,
    bool EnforcesProcessTree = false,
    bool RequiresLowConfidenceOptIn = false);
