/*
 * Runs tools in the parent process for one binding, sending calls over the channel passed in,
 * which the executor disposes along with itself.
 */
using System.Text.Json;
using BraneRen.Core.Interfaces;
using BraneRen.Daemon.Grpc;

namespace BraneRen.Daemon.Contracts.RemoteTool;

/// <summary>Client-only executor backed by one parent gRPC channel.</summary>
public sealed partial class GrpcRemoteToolExecutor : IRemoteToolExecutor, IDisposable
{
    private readonly global::Grpc.Net.Client.GrpcChannel _channel;
    private readonly RemoteToolService.RemoteToolServiceClient _client;
    private int _disposed;
    public string BindingId { get; }
    public GrpcRemoteToolExecutor(global::Grpc.Net.Client.GrpcChannel channel, string bindingId)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        // Null, empty or whitespace ids are rejected at construction.
        BindingId = string.IsNullOrWhiteSpace(bindingId)
            ? throw new ArgumentException("Binding id is required.", nameof(bindingId))
            : bindingId;
        _client = new RemoteToolService.RemoteToolServiceClient(channel);
    }
    /// <summary>
    /// A spec is served only while the executor is undisposed and its binding id matches exactly,
    /// case-sensitive.
    /// </summary>
    public bool IsAvailable(ToolSpec spec) => Volatile.Read(ref _disposed) == 0 && string.Equals(spec.BindingId, BindingId, StringComparison.Ordinal);
}
