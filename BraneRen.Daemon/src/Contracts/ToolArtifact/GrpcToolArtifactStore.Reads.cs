/*
 * Read side of the artifact store: each call checks disposal, sends one unary request and maps the
 * reply back to core types, turning a not-found reply into null instead of an exception.
 */
using BraneRen.Core.Interfaces;
using BraneRen.Daemon.Grpc;

namespace BraneRen.Daemon.Contracts.ToolArtifact;

public sealed partial class GrpcToolArtifactStore
{
    public async Task<BraneRen.Core.Interfaces.ToolArtifact?> GetAsync(string artifactId, string? tenantId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Protobuf string fields cannot hold null, so a missing tenant is sent as an empty string.
        var response = await _client.GetToolArtifactAsync(new GetToolArtifactRequest { ArtifactId = artifactId, TenantId = tenantId ?? string.Empty }, cancellationToken: cancellationToken).ResponseAsync.ConfigureAwait(false);
        return response.Found ? FromGrpc(response.Artifact) : null;
    }
    public async Task<ToolArtifactPage?> ReadPageAsync(string artifactId, int pageSize, string? continuationToken = null, string? tenantId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var response = await _client.ReadToolArtifactPageAsync(new ReadToolArtifactPageRequest { ArtifactId = artifactId, PageSize = pageSize, ContinuationToken = continuationToken ?? string.Empty, TenantId = tenantId ?? string.Empty }, cancellationToken: cancellationToken).ResponseAsync.ConfigureAwait(false);
        // A blank next token becomes null, which tells the caller there is no further page; offset
        // and total length pass through unchanged.
        return response.Found ? new ToolArtifactPage(FromGrpc(response.Artifact), response.Content.ToByteArray(), response.Offset, response.TotalLength, string.IsNullOrWhiteSpace(response.NextContinuationToken) ? null : response.NextContinuationToken) : null;
    }
    public void Dispose()
    {
        // The exchange lets only the first of several concurrent Dispose calls dispose the
        // channel; later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _channel.Dispose();
    }
    private void ThrowIfDisposed() { if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(GrpcToolArtifactStore)); }
    /// <summary>
    /// Reverses the empty-string convention: blank text fields come back as null, and a Kind that
    /// does not parse case-insensitively, such as an empty string, falls back to Other.
    /// </summary>
    private static BraneRen.Core.Interfaces.ToolArtifact FromGrpc(ToolArtifactInfo artifact) => new()
    {
        ArtifactId = artifact.ArtifactId,
        TenantId = string.IsNullOrWhiteSpace(artifact.TenantId) ? null : artifact.TenantId,
        WorkspaceId = string.IsNullOrWhiteSpace(artifact.WorkspaceId) ? null : artifact.WorkspaceId,
        Kind = Enum.TryParse<ToolArtifactKind>(artifact.Kind, true, out var kind) ? kind : ToolArtifactKind.Other,
        Name = string.IsNullOrWhiteSpace(artifact.Name) ? null : artifact.Name,
        MediaType = string.IsNullOrWhiteSpace(artifact.MediaType) ? null : artifact.MediaType,
        Uri = string.IsNullOrWhiteSpace(artifact.Uri) ? null : artifact.Uri,
        Digest = string.IsNullOrWhiteSpace(artifact.Digest) ? null : artifact.Digest,
        Length = artifact.Length,
        IsComplete = artifact.IsComplete,
        Preview = string.IsNullOrWhiteSpace(artifact.Preview) ? null : artifact.Preview
    };
}
