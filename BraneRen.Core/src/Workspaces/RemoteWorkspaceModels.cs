namespace BraneRen.Core.Workspaces;

/// <summary>Where a remote workspace is served and under which tenant and protocol.</summary>
public sealed record RemoteWorkspaceEndpoint(string WorkspaceId, string TenantId, Uri Endpoint, string ProtocolVersion);

/// <summary>What the remote workspace reports at /capabilities: whose it is, its protocol, its revision and operations.</summary>
public sealed record RemoteWorkspaceCapabilities(string WorkspaceId, string TenantId, string ProtocolVersion, long Revision, IReadOnlyList<string> Operations);

/// <summary>One entry of the remote workspace's /files listing, its path relative to the workspace.</summary>
public sealed record RemoteWorkspaceFile(string Path, bool IsDirectory, long Length, DateTimeOffset ModifiedAtUtc);

/// <summary>
/// A change sent to /mutations; it must name the endpoint's workspace and tenant. Operation "write"
/// puts Content in the file at Path, "delete" removes that file.
/// </summary>
public sealed record RemoteWorkspaceMutation(string WorkspaceId, string TenantId, string Operation, string Path, string? Content = null);

/// <summary>Outcome of a mutation: success, a code, a message and the resulting revision.</summary>
public sealed record RemoteWorkspaceResult(bool Success, string Code, string Message, string Revision);
