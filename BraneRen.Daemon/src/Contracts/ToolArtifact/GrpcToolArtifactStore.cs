/*
 * Exposes the parent's tool artifacts to this process for reading only, calling the daemon client
 * over the channel passed in; the store takes over disposal of that channel.
 */
using BraneRen.Core.Interfaces;
using BraneRen.Daemon.Grpc;

namespace BraneRen.Daemon.Contracts.ToolArtifact;

/// <summary>Client-only, read-only artifact store backed by one parent gRPC channel.</summary>
public sealed partial class GrpcToolArtifactStore : IToolArtifactStore, IDisposable
{
    private readonly global::Grpc.Net.Client.GrpcChannel _channel;
    private readonly BraneRenDaemon.BraneRenDaemonClient _client;
    private int _disposed;
    public GrpcToolArtifactStore(global::Grpc.Net.Client.GrpcChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _client = new BraneRenDaemon.BraneRenDaemonClient(channel);
    }
    /// <summary>
    /// Always throws, whatever the input, so callers of the store interface cannot write through
    /// it.
    /// </summary>
    public Task<BraneRen.Core.Interfaces.ToolArtifact> PutAsync(BraneRen.Core.Interfaces.ToolArtifact artifact, Stream content, string? tenantId = null, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Remote artifact writes are host-owned.");
}
