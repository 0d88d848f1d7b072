namespace BraneRen.Core.Interfaces;

/// <summary>
/// Immutable metadata for a large or externally stored tool output.
/// The Uri is an opaque artifact reference, not necessarily a local filesystem path.
/// </summary>
public sealed class ToolArtifact
{
    public string ArtifactId { get; init; } = string.Empty;
    /// <summary>
    /// Producers that leave the kind unset get Binary.
    /// </summary>
    public ToolArtifactKind Kind { get; init; } = ToolArtifactKind.Binary;
    public string TenantId { get; init; }
    public string WorkspaceId { get; init; }
    public DateTimeOffset? CreatedAtUtc { get; init; }
    public string Name { get; init; }
    public string MediaType { get; init; }
    public string Uri { get; init; }
    public string Digest { get; init; }
    public long? Length { get; init; }
    public string Preview { get; init; }
    /// <summary>
    /// Defaults to true, so a partially stored artifact must set this to false explicitly.
    /// </summary>
    public bool IsComplete { get; init; } = true;
}
