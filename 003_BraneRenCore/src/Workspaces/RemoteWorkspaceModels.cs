namespace BraneRen.Core.Workspaces;

/// <summary>Where a remote workspace is served and under which tenant and protocol.</summary>
public sealed record RemoteWorkspaceEndpoint(string WorkspaceId, string TenantId, Uri Endpoint, string ProtocolVersion);

/// <summary>What the remote workspace reports at /capabilities.</summary>
public sealed record RemoteWorkspaceCapabilities;

/// <summary>One entry of the remote workspace's /files listing.</summary>
public sealed record RemoteWorkspaceFile;

/// <summary>A change sent to /mutations; it must name the endpoint's workspace and tenant.</summary>
public sealed record RemoteWorkspaceMutation(string WorkspaceId, string TenantId);

/// <summary>Outcome of a mutation: success, a code, a message and the resulting revision.</summary>
public sealed record RemoteWorkspaceResult(bool Success, string Code, string Message, string Revision);
