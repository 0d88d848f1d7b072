namespace BraneRen.Core.Security;

/// <summary>
/// EnforcesProcessTree is false when a caller leaves it out.
/// </summary>
public sealed record OsSandboxCapabilities(
    OsSandboxKind Kind,
    bool Available,
    bool EnforcesFilesystem,
    bool EnforcesNetwork,
    string Reason,
    bool EnforcesProcessTree = false);
