namespace BraneRen.Core.Interfaces;

/// <summary>
/// Execution request for a tool whose implementation is provided by a remote worker boundary.
/// </summary>
public sealed record RemoteToolExecutionRequest
{
    /// <summary>
    /// Spec and Parameters are required members, so an object initializer that omits either fails
    /// to compile.
    /// </summary>
    public required ToolSpec Spec { get; init; }
    public required IReadOnlyDictionary<string, object> Parameters { get; init; }
    public string CallId { get; init; }
    public string TenantId { get; init; }
    public string OwnerId { get; init; }
    public string WorkspaceId { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }
    public string WorkingDirectory { get; init; }
}
