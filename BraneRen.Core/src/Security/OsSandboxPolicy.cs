/*
 * Describes the isolation a caller asks for; every option defaults to off or null, so a default
 * policy requires no isolation.
 */
namespace BraneRen.Core.Security;

public sealed record OsSandboxPolicy(
    bool RequireIsolation = false,
    bool AllowNetwork = false,
    IReadOnlyList<string>? ReadRoots = null,
    IReadOnlyList<string>? WriteRoots = null,
    bool RequireFilesystemIsolation = false,
    bool RequireNetworkIsolation = false);
