/*
 * Artifact storage: store metadata along with a content stream, get an artifact by id, or read it
 * in pages.
 */
namespace BraneRen.Core.Interfaces;

public interface IToolArtifactStore
{
    Task<ToolArtifact> PutAsync(
        ToolArtifact artifact,
        Stream content,
        string? tenantId = null,
        CancellationToken cancellationToken = default);

    Task<ToolArtifact> GetAsync(
        string artifactId,
        string? tenantId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paging takes a page size and a continuation token that defaults to null. The tenant id is
    /// optional on all three calls.
    /// </summary>
    Task<ToolArtifactPage> ReadPageAsync(
        string artifactId,
        int pageSize,
        string? continuationToken = null,
        string? tenantId = null,
        CancellationToken cancellationToken = default);
}
