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
        using var http = new HttpClient();
        var workspace = sdk.CreateRemoteWorkspaceClient(http, "w1");

        Assert.Equal(("w1", "ws", 0L), await workspace.GetCapabilitiesAsync() is { } before ? (before.WorkspaceId, before.TenantId, before.Revision) : default);
        Assert.Equal((true, "1"), await workspace.ApplyMutationAsync(new("w1", "ws", "write", "docs/a.md", "hi")) is var first ? (first.Success, first.Revision) : default);
        Assert.Equal(("docs", true), (await workspace.ListFilesAsync()).Single() is var folder ? (folder.Path, folder.IsDirectory) : default);
        Assert.Equal(("docs/a.md", 2L), (await workspace.ListFilesAsync("docs")).Single() is var file ? (file.Path, file.Length) : default);
        Assert.Equal("2", (await workspace.ApplyMutationAsync(new("w1", "ws", "delete", "docs/a.md"))).Revision);
        Assert.Empty(await workspace.ListFilesAsync("docs"));
        Assert.Equal(2L, (await workspace.GetCapabilitiesAsync())!.Revision);
        await Assert.ThrowsAsync<HttpRequestException>(() => workspace.ListFilesAsync("../.."));
        Assert.Equal("http_400", (await workspace.ApplyMutationAsync(new("w1", "ws", "write", "../b.md", "x"))).Code);
        Assert.Equal("workspace_identity_mismatch", (await workspace.ApplyMutationAsync(new("w2", "ws", "delete", "docs/a.md"))).Code);

        using var intruder = daemon.Sdk(tenant: "ws", tokenTenant: "intruder");
        using var intruderHttp = new HttpClient();
        var refused = intruder.CreateRemoteWorkspaceClient(intruderHttp, "w1");
        Assert.Null(await refused.GetCapabilitiesAsync());
        Assert.Equal("http_403", (await refused.ApplyMutationAsync(new("w1", "ws", "delete", "docs/a.md"))).Code);
    }

    [Fact]
    public async Task Grpc_remote_tool_executor_runs_a_daemon_registry_tool()
    {
        Directory.CreateDirectory(Path.Combine(daemon.Data, "workspaces", "tools", "w1"));
        await File.WriteAllTextAsync(Path.Combine(daemon.Data, "workspaces", "tools", "w1", "note.txt"), "你好");
        using var executor = new GrpcRemoteToolExecutor(GrpcChannel.ForAddress(daemon.Address), "daemon");
        var spec = new ToolSpec { Name = "read_workspace_file", BindingId = "daemon" };
        var result = await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = spec, Parameters = new Dictionary<string, object> { ["tenantId"] = "tools", ["workspaceId"] = "w1", ["path"] = "note.txt" } });
        Assert.Equal((true, "你好"), (result.Success, result.Content));
        var absent = await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = spec, Parameters = new Dictionary<string, object> { ["tenantId"] = "tools", ["workspaceId"] = "w1", ["path"] = "../../other/w1/x" } });
        Assert.Equal((false, ToolErrorKind.NotFound), (absent.Success, absent.ErrorKind));

        var missing = await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = spec with { Name = "missing" }, Parameters = new Dictionary<string, object>() });
        Assert.Equal((false, ToolErrorKind.NotFound), (missing.Success, missing.ErrorKind));
        Assert.Equal(ToolErrorKind.NotFound, (await executor.ExecuteAsync(new RemoteToolExecutionRequest { Spec = spec with { BindingId = "other" }, Parameters = new Dictionary<string, object>() })).ErrorKind);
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
