/*
 * Wraps one gRPC connection to the daemon so callers can check protocol compatibility, read tenant
 * governance counters, take and release workspace leases, and add or list workspace comments. The
 * constructor validates the options and then opens a single channel that every call shares. Each
 * RPC sends the same bearer, tenant and protocol-version metadata with a deadline computed at call
 * time, and its protobuf response is mapped into an SDK snapshot record. The client can also build
 * HTTP remote-workspace clients rooted under the same endpoint. Disposing it closes the channel.
 */
using BraneRen.Core.Workspaces;
using Grpc.Net.Client;
using System.Net.Http.Headers;
using BraneRen.Daemon.Grpc;
namespace BraneRen.PublicSdk;

public sealed class BraneRenDaemonSdkClient : IDisposable
{
    private readonly BraneRenSdkOptions _options;
    private readonly GrpcChannel _channel;
    private readonly BraneRenDaemon.BraneRenDaemonClient _client;
    public BraneRenDaemonSdkClient(BraneRenSdkOptions options)
    {
        // Validation runs before any field is assigned, so if it throws, no channel is opened.
        options.Validate();
        _options = options;
        // With DisposeHttpClient set, disposing the channel also disposes the HttpClient it
        // created internally.
        _channel = GrpcChannel.ForAddress(options.Endpoint, new GrpcChannelOptions { DisposeHttpClient = true });
        _client = new BraneRenDaemon.BraneRenDaemonClient(_channel);
    }
    public async Task<SdkCompatibilitySnapshot> GetCompatibilityAsync(CancellationToken cancellationToken = default) { var r = await _client.GetCompatibilityAsync(new GetCompatibilityRequest { RequestedProtocolVersion = _options.ProtocolVersion }, Headers(), Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false); return new SdkCompatibilitySnapshot(r.Compatible, r.SelectedVersion, r.Code, [.. r.SupportedMajorVersions]); }
    public async Task<TenantGovernanceSnapshot> GetTenantGovernanceAsync(CancellationToken cancellationToken = default) { var r = await _client.GetTenantGovernanceAsync(new GetTenantGovernanceRequest { TenantId = _options.TenantId }, Headers(), Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false); return new TenantGovernanceSnapshot(r.TenantId, r.MaxConcurrentRuns, r.ActiveRuns, r.InputTokens, r.OutputTokens, r.Code); }
    /// <summary>
    /// Protobuf string setters reject null, so null arguments are sent as empty strings. OwnerId is
    /// always sent empty. The default of 300 seconds is five minutes.
    /// </summary>
    public async Task<WorkspaceLeaseSnapshot> AcquireWorkspaceLeaseAsync(string workspaceId, string path, int durationSeconds = 300, CancellationToken cancellationToken = default) => ToLease(await _client.AcquireWorkspaceLeaseAsync(new AcquireWorkspaceLeaseRequest { TenantId = _options.TenantId, WorkspaceId = workspaceId ?? "", Path = path ?? "", OwnerId = "", DurationSeconds = durationSeconds }, Headers(), Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false));
    public async Task<WorkspaceLeaseSnapshot> ReleaseWorkspaceLeaseAsync(string workspaceId, string path, string leaseId, CancellationToken cancellationToken = default) => ToLease(await _client.ReleaseWorkspaceLeaseAsync(new ReleaseWorkspaceLeaseRequest { TenantId = _options.TenantId, WorkspaceId = workspaceId ?? "", Path = path ?? "", OwnerId = "", LeaseId = leaseId ?? "" }, Headers(), Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false));
    public async Task<WorkspaceCommentSnapshot> AddWorkspaceCommentAsync(string workspaceId, string path, int line, string body, CancellationToken cancellationToken = default) => ToComment((await _client.AddWorkspaceCommentAsync(new AddWorkspaceCommentRequest { TenantId = _options.TenantId, WorkspaceId = workspaceId ?? "", AuthorId = "", Path = path ?? "", Line = line, Body = body ?? "" }, Headers(), Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false)).Comment);
    /// <summary>
    /// The comments are copied into an array; an empty response gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceCommentSnapshot>> ListWorkspaceCommentsAsync(string workspaceId, CancellationToken cancellationToken = default) => (await _client.ListWorkspaceCommentsAsync(new ListWorkspaceCommentsRequest { TenantId = _options.TenantId, WorkspaceId = workspaceId ?? "" }, Headers(), Deadline(), cancellationToken).ResponseAsync.ConfigureAwait(false)).Comments.Select(ToComment).ToArray();
    public RemoteWorkspaceClient CreateRemoteWorkspaceClient(HttpClient httpClient, string workspaceId)
    {
        var endpoint = new RemoteWorkspaceEndpoint(workspaceId, _options.TenantId, new Uri(_options.Endpoint, $"workspace/{Uri.EscapeDataString(workspaceId)}/"), _options.ProtocolVersion);
        // This sets the default Authorization header on the caller's HttpClient, so every other
        // request sent through that instance carries the token too.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _options.AccessToken);
        return new RemoteWorkspaceClient(httpClient, endpoint, "sdk");
    }
    public void Dispose() => _channel.Dispose();
    /// <summary>
    /// A new Metadata instance is built for each call, with the token, tenant and version read from
    /// the options at that moment.
    /// </summary>
    private Grpc.Core.Metadata Headers() { return new Grpc.Core.Metadata { { "authorization", "Bearer " + _options.AccessToken }, { "x-braneren-tenant-id", _options.TenantId }, { "x-braneren-protocol-version", _options.ProtocolVersion } }; }
    /// <summary>
    /// A null timeout means no deadline. A 30-second timeout gives UtcNow plus 30 seconds, measured
    /// from when the call starts.
    /// </summary>
    private DateTime? Deadline() => _options.Timeout is { } timeout ? DateTime.UtcNow.Add(timeout) : null;
    /// <summary>
    /// An expiry of zero or less maps to a null ExpiresAt rather than the Unix epoch.
    /// </summary>
    private static WorkspaceLeaseSnapshot ToLease(WorkspaceLeaseResponse response) => new(response.Accepted, response.Code, response.LeaseId, response.OwnerId, response.Path, response.ExpiresAtUnixMs <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(response.ExpiresAtUnixMs));
    /// <summary>
    /// CreatedAt is converted without a guard, so 0 becomes 1970-01-01 UTC.
    /// </summary>
    private static WorkspaceCommentSnapshot ToComment(WorkspaceCommentInfo comment) => new(comment.CommentId, comment.TenantId, comment.WorkspaceId, comment.AuthorId, comment.Path, comment.Line, comment.Body, DateTimeOffset.FromUnixTimeMilliseconds(comment.CreatedAtUnixMs), comment.Resolved);
}
