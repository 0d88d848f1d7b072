using System.Text;
using BraneRen.Core.Interfaces;
using BraneRen.Core.Workspaces;
using BraneRen.Daemon.Contracts.RemoteTool;
using BraneRen.Daemon.Contracts.ToolArtifact;
using Grpc.Core;
using Grpc.Net.Client;
using Xunit;

namespace BraneRen.Daemon.Tests;

/// <summary>The public SDK and 008's gRPC adapters against the daemon stand-in.</summary>
[Collection("daemon")]
public class SdkTests(DaemonFixture daemon)
{
    [Fact]
    public async Task Sdk_negotiates_the_protocol_and_an_incompatible_version_is_refused()
    {
        using var sdk = daemon.Sdk();
        Assert.Equal((true, "braneren.daemon/v1", "compatible"), await sdk.GetCompatibilityAsync() is var ok ? (ok.Compatible, ok.SelectedVersion, ok.Code) : default);

        using var future = daemon.Sdk(version: "braneren.daemon/v9");
        var refused = await future.GetCompatibilityAsync();
        Assert.Equal((false, "unsupported_protocol_version", "v1"), (refused.Compatible, refused.Code, refused.SupportedMajorVersions.Single()));
        var error = await Assert.ThrowsAsync<RpcException>(() => future.GetTenantGovernanceAsync());
        Assert.Equal((StatusCode.FailedPrecondition, "unsupported_protocol_version"), (error.StatusCode, error.Status.Detail));
    }

    [Fact]
    public async Task Sdk_reads_governance_of_the_token_tenant_only()
    {
        using var sdk = daemon.Sdk(tenant: "Gov");
        var governance = await sdk.GetTenantGovernanceAsync();
        Assert.Equal(("Gov", 4, 0, "allowed"), (governance.TenantId, governance.MaxConcurrentRuns, governance.ActiveRuns, governance.Code));

        using var other = daemon.Sdk(tenant: "gov", tokenTenant: "intruder");
        Assert.Equal(StatusCode.PermissionDenied, (await Assert.ThrowsAsync<RpcException>(() => other.GetTenantGovernanceAsync())).StatusCode);
        using var unsigned = new BraneRen.PublicSdk.BraneRenDaemonSdkClient(new(daemon.Address, "gov", "not-a-jwt"));
        var error = await Assert.ThrowsAsync<RpcException>(() => unsigned.GetTenantGovernanceAsync());
        Assert.Equal((StatusCode.Unauthenticated, "invalid_token"), (error.StatusCode, error.Status.Detail));
    }

    [Fact]
    public async Task Sdk_leases_belong_to_the_token_subject_until_released()
    {
        using var alice = daemon.Sdk(subject: "alice");
        using var bob = daemon.Sdk(subject: "bob");
        var lease = await alice.AcquireWorkspaceLeaseAsync("leases", "src/a.cs", 60);
        Assert.Equal((true, "lease_granted", "alice"), (lease.Accepted, lease.Code, lease.OwnerId));
        Assert.True(lease.ExpiresAtUtc > DateTimeOffset.UtcNow);

        var conflict = await bob.AcquireWorkspaceLeaseAsync("leases", "src\\a.cs");
        Assert.Equal((false, "workspace_path_conflict", "alice", ""), (conflict.Accepted, conflict.Code, conflict.OwnerId, conflict.LeaseId));
        Assert.Equal("lease_not_held", (await bob.ReleaseWorkspaceLeaseAsync("leases", "src/a.cs", lease.LeaseId)).Code);
        Assert.Equal((true, "lease_released"), await alice.ReleaseWorkspaceLeaseAsync("leases", "src/a.cs", lease.LeaseId) is var released ? (released.Accepted, released.Code) : default);
        Assert.True((await bob.AcquireWorkspaceLeaseAsync("leases", "src/a.cs")).Accepted);
    }

    [Fact]
    public async Task Sdk_comments_are_written_by_the_token_subject_and_listed_per_tenant()
    {
        using var alice = daemon.Sdk(tenant: "comments", subject: "alice");
        var comment = await alice.AddWorkspaceCommentAsync("w1", "README.md", 0, "  请补充示例 ");
        Assert.Equal(("alice", "comments", 1, "请补充示例"), (comment.AuthorId, comment.TenantId, comment.Line, comment.Body));
        Assert.Equal([comment.CommentId], (await alice.ListWorkspaceCommentsAsync("w1")).Select(c => c.CommentId));
        using var other = daemon.Sdk(tenant: "elsewhere");
        Assert.Empty(await other.ListWorkspaceCommentsAsync("w1"));
    }

    [Fact]
    public async Task Sdk_remote_workspace_serves_capabilities_files_and_mutations()
    {
        using var sdk = daemon.Sdk(tenant: "ws");
        Directory.CreateDirectory(Path.Combine(daemon.Data, "workspaces", "ws", "w1", "docs"));
        await File.WriteAllTextAsync(Path.Combine(daemon.Data, "workspaces", "ws", "w1", "docs", "a.md"), "hi");
        using var http = new HttpClient(new Http2Only());
        var workspace = sdk.CreateRemoteWorkspaceClient(http, "w1");

        Assert.NotNull(await workspace.GetCapabilitiesAsync());
        Assert.Single(await workspace.ListFilesAsync());
        Assert.Single(await workspace.ListFilesAsync("docs"));
        await Assert.ThrowsAsync<HttpRequestException>(() => workspace.ListFilesAsync("../.."));
        Assert.Equal((true, "1"), await workspace.ApplyMutationAsync(new("w1", "ws")) is var first ? (first.Success, first.Revision) : default);
        Assert.Equal("2", (await workspace.ApplyMutationAsync(new("w1", "ws"))).Revision);
        Assert.Equal("workspace_identity_mismatch", (await workspace.ApplyMutationAsync(new("w2", "ws"))).Code);

        using var intruder = daemon.Sdk(tenant: "ws", tokenTenant: "intruder");
        using var intruderHttp = new HttpClient(new Http2Only());
        var refused = intruder.CreateRemoteWorkspaceClient(intruderHttp, "w1");
        Assert.Null(await refused.GetCapabilitiesAsync());
        Assert.Equal("http_403", (await refused.ApplyMutationAsync(new("w1", "ws"))).Code);
    }

    /// <summary>The daemon's port speaks cleartext HTTP/2 only; RemoteWorkspaceClient's requests are sent as such.</summary>
    private sealed class Http2Only() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            (request.Version, request.VersionPolicy) = (System.Net.HttpVersion.Version20, HttpVersionPolicy.RequestVersionExact);
            return base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class EchoTool : ITool
    {
        public string Name => "echo";
        public string Description => "echo";
        public ToolParameters Parameters { get; } = new();
        public Task<ToolResult> ExecuteAsync(Dictionary<string, object?> parameters, CancellationToken cancellationToken = default)
            => Task.FromResult(ToolResult.Ok(content: "echo: " + parameters["text"]));
        public bool IsAvailable() => true;
    }

    [Fact]
    public async Task Grpc_remote_tool_executor_runs_a_daemon_registry_tool()
    {
        var tool = new EchoTool();
        daemon.Service<ToolRegistry>().Register(tool);
        using var executor = new GrpcRemoteToolExecutor(GrpcChannel.ForAddress(daemon.Address), "daemon");
        var result = await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = ToolSpec.FromTool(tool, "daemon"), Parameters = new Dictionary<string, object> { ["text"] = "你好" } });
        Assert.Equal((true, "echo: 你好"), (result.Success, result.Content));

        var missing = await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = ToolSpec.FromTool(tool, "daemon") with { Name = "missing" }, Parameters = new Dictionary<string, object>() });
        Assert.Equal((false, ToolErrorKind.NotFound), (missing.Success, missing.ErrorKind));
        Assert.Equal(ToolErrorKind.NotFound, (await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = ToolSpec.FromTool(tool, "other"), Parameters = new Dictionary<string, object>() })).ErrorKind);
    }

    [Fact]
    public async Task Grpc_artifact_store_reads_a_daemon_artifact_and_its_pages_for_its_tenant()
    {
        await daemon.Service<FileToolArtifactStore>().PutAsync(new ToolArtifact { ArtifactId = "log/7", Kind = ToolArtifactKind.Log, Name = "run.log" }, new MemoryStream(Encoding.UTF8.GetBytes("hello world")), "t1");
        using var store = new GrpcToolArtifactStore(GrpcChannel.ForAddress(daemon.Address));
        var artifact = await store.GetAsync("log/7", "t1");
        Assert.Equal((ToolArtifactKind.Log, "run.log", 11L, "t1", (string?)null), (artifact!.Kind, artifact.Name, artifact.Length, artifact.TenantId, artifact.MediaType));
        Assert.Null(await store.GetAsync("log/7", "t2"));

        var first = await store.ReadPageAsync("log/7", 6, tenantId: "t1");
        Assert.Equal(("hello ", 11L), (Encoding.UTF8.GetString(first!.Content), first.TotalLength));
        var second = await store.ReadPageAsync("log/7", 6, first.NextContinuationToken, "t1");
        Assert.Equal(("world", 6L, (string?)null), (Encoding.UTF8.GetString(second!.Content), second.Offset, second.NextContinuationToken));
        Assert.Null(await store.ReadPageAsync("log/7", 6, tenantId: "t2"));
        Assert.Equal(StatusCode.InvalidArgument, (await Assert.ThrowsAsync<RpcException>(() => store.ReadPageAsync("log/7", 0, tenantId: "t1"))).StatusCode);
    }
}
