// Stand-in for the BraneRen daemon's gRPC services: the RPCs of BraneRenDaemon that the public SDK
// and GrpcToolArtifactStore call, and RemoteToolService.Execute that GrpcRemoteToolExecutor calls,
// with the one tool the daemon registers (ReadWorkspaceFileTool).
// Every other RPC keeps the contract's Unimplemented handler.
using System.Text.Json;
using BraneRen.Core.Collaboration;
using BraneRen.Core.Governance;
using BraneRen.Core.Interfaces;
using BraneRen.Core.Sdk;
using BraneRen.Daemon.Grpc;
using Google.Protobuf;
using Grpc.Core;

namespace BraneRen.Stubs.BraneRenDaemon;

public sealed class DaemonService(CallerCheck callers, TenantGovernanceService governance, TeamCollaborationService team, FileToolArtifactStore artifacts) : BraneRen.Daemon.Grpc.BraneRenDaemon.BraneRenDaemonBase
{
    public override Task<CompatibilityResponse> GetCompatibility(GetCompatibilityRequest request, ServerCallContext context)
    {
        var result = PublicSdkContract.Negotiate(request.RequestedProtocolVersion);
        return Task.FromResult(new CompatibilityResponse { Compatible = result.Compatible, SelectedVersion = result.SelectedVersion, Code = result.Code, SupportedMajorVersions = { result.SupportedMajorVersions } });
    }

    public override async Task<TenantGovernanceResponse> GetTenantGovernance(GetTenantGovernanceRequest request, ServerCallContext context)
    {
        var identity = await CallerAsync(context, request.TenantId);
        var quota = governance.GetQuota(identity.TenantId);
        var usage = governance.GetUsage(identity.TenantId);
        return new TenantGovernanceResponse
        {
            TenantId = identity.TenantId, MaxConcurrentRuns = quota.MaxConcurrentRuns, ActiveRuns = usage.ActiveRuns, InputTokens = usage.InputTokens, OutputTokens = usage.OutputTokens,
            Code = usage.ActiveRuns < quota.MaxConcurrentRuns ? "allowed" : "concurrent_run_quota_exceeded"
        };
    }

    public override async Task<WorkspaceLeaseResponse> AcquireWorkspaceLease(AcquireWorkspaceLeaseRequest request, ServerCallContext context)
    {
        var identity = await CallerAsync(context, request.TenantId);
        var (granted, reason, lease) = team.AcquireLease(request.WorkspaceId, identity.TenantId, request.Path, identity.SubjectId, TimeSpan.FromSeconds(request.DurationSeconds > 0 ? request.DurationSeconds : 300));
        // A conflicting lease shows its holder and expiry, never its id (the id releases it).
        return new WorkspaceLeaseResponse
        {
            Accepted = granted, Code = reason, LeaseId = granted ? lease!.LeaseId : "", OwnerId = lease?.OwnerId ?? "", Path = lease?.Path ?? request.Path,
            ExpiresAtUnixMs = lease?.ExpiresAtUtc.ToUnixTimeMilliseconds() ?? 0
        };
    }

    public override async Task<WorkspaceLeaseResponse> ReleaseWorkspaceLease(ReleaseWorkspaceLeaseRequest request, ServerCallContext context)
    {
        var identity = await CallerAsync(context, request.TenantId);
        var released = team.ReleaseLease(identity.TenantId, request.WorkspaceId, request.Path, identity.SubjectId, request.LeaseId);
        return new WorkspaceLeaseResponse { Accepted = released, Code = released ? "lease_released" : "lease_not_held", LeaseId = request.LeaseId, OwnerId = identity.SubjectId, Path = request.Path };
    }

    public override async Task<WorkspaceCommentResponse> AddWorkspaceComment(AddWorkspaceCommentRequest request, ServerCallContext context)
    {
        var identity = await CallerAsync(context, request.TenantId);
        return new WorkspaceCommentResponse { Comment = ToInfo(team.AddComment(identity.TenantId, request.WorkspaceId, identity.SubjectId, request.Path, request.Line, request.Body)) };
    }

    public override async Task<WorkspaceCommentsResponse> ListWorkspaceComments(ListWorkspaceCommentsRequest request, ServerCallContext context)
    {
        var identity = await CallerAsync(context, request.TenantId);
        return new WorkspaceCommentsResponse { Comments = { team.ListComments(identity.TenantId, request.WorkspaceId).Select(ToInfo) } };
    }

    // The artifact calls come from a child process over its parent's channel and carry no token;
    // the tenant in the request scopes the read, as FileToolArtifactStore enforces.
    public override async Task<GetToolArtifactResponse> GetToolArtifact(GetToolArtifactRequest request, ServerCallContext context)
    {
        var artifact = await artifacts.GetAsync(request.ArtifactId, Blank(request.TenantId), context.CancellationToken);
        return artifact is null ? new GetToolArtifactResponse() : new GetToolArtifactResponse { Found = true, Artifact = ToInfo(artifact) };
    }

    public override async Task<ReadToolArtifactPageResponse> ReadToolArtifactPage(ReadToolArtifactPageRequest request, ServerCallContext context)
    {
        try
        {
            var page = await artifacts.ReadPageAsync(request.ArtifactId, request.PageSize, Blank(request.ContinuationToken), Blank(request.TenantId), context.CancellationToken);
            return page is null ? new ReadToolArtifactPageResponse() : new ReadToolArtifactPageResponse
            {
                Found = true, Artifact = ToInfo(page.Artifact), Content = ByteString.CopyFrom(page.Content), Offset = page.Offset, TotalLength = page.TotalLength,
                NextContinuationToken = page.NextContinuationToken ?? ""
            };
        }
        catch (Exception error) when (error is ArgumentOutOfRangeException or InvalidDataException)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, error.Message));
        }
    }

    private async Task<TenantIdentity> CallerAsync(ServerCallContext context, string tenantId)
    {
        var headers = context.RequestHeaders;
        var (identity, code) = await callers.CheckAsync(headers.GetValue("authorization"), tenantId, headers.GetValue("x-braneren-protocol-version"), context.CancellationToken);
        return identity ?? throw new RpcException(new Status(code switch
        {
            "unsupported_protocol_version" => StatusCode.FailedPrecondition,
            "tenant_mismatch" => StatusCode.PermissionDenied,
            _ => StatusCode.Unauthenticated
        }, code));
    }

    private static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static WorkspaceCommentInfo ToInfo(WorkspaceComment comment) => new()
    {
        CommentId = comment.CommentId, TenantId = comment.TenantId, WorkspaceId = comment.WorkspaceId, AuthorId = comment.AuthorId, Path = comment.RelativePath,
        Line = comment.Line, Body = comment.Body, CreatedAtUnixMs = comment.CreatedAtUtc.ToUnixTimeMilliseconds(), Resolved = comment.Resolved
    };

    private static ToolArtifactInfo ToInfo(ToolArtifact artifact) => new()
    {
        ArtifactId = artifact.ArtifactId, TenantId = artifact.TenantId ?? "", WorkspaceId = artifact.WorkspaceId ?? "", Kind = artifact.Kind.ToString(), Name = artifact.Name ?? "",
        MediaType = artifact.MediaType ?? "", Uri = artifact.Uri ?? "", Digest = artifact.Digest ?? "", Length = artifact.Length ?? 0, IsComplete = artifact.IsComplete, Preview = artifact.Preview ?? ""
    };
}

/// <summary>Runs a tool of the daemon's registry for a child process's GrpcRemoteToolExecutor.</summary>
public sealed class RemoteToolHost(ToolRegistry tools) : RemoteToolService.RemoteToolServiceBase
{
    public override async Task<RemoteToolExecuteResponse> Execute(RemoteToolExecuteRequest request, ServerCallContext context)
    {
        if (tools.GetTool(request.ToolName) is not { } tool || !tool.IsAvailable())
            return new RemoteToolExecuteResponse { ErrorCode = "unavailable", ErrorMessage = $"Tool '{request.ToolName}' is not available" };
        try
        {
            var parameters = string.IsNullOrWhiteSpace(request.ArgumentsJson) ? [] : JsonSerializer.Deserialize<Dictionary<string, object?>>(request.ArgumentsJson) ?? [];
            var result = await tool.ExecuteAsync(parameters, context.CancellationToken);
            return new RemoteToolExecuteResponse { ResultJson = JsonSerializer.Serialize(result) };
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            return new RemoteToolExecuteResponse { ErrorCode = "cancelled", ErrorMessage = "Tool execution cancelled" };
        }
        catch (JsonException error)
        {
            return new RemoteToolExecuteResponse { ErrorCode = "invalid_arguments", ErrorMessage = error.Message };
        }
    }
}

/// <summary>read_workspace_file: the text of a file of a tenant's workspace folder.</summary>
public sealed class ReadWorkspaceFileTool(DaemonWorkspaces workspaces) : ITool
{
    public string Name => "read_workspace_file";
    public string Description => "Reads a text file of a workspace folder";
    public ToolParameters Parameters { get; } = new() { Properties = { ["tenantId"] = new(), ["workspaceId"] = new(), ["path"] = new() }, Required = ["tenantId", "workspaceId", "path"] };
    public bool IsAvailable() => true;

    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object?> parameters, CancellationToken cancellationToken = default)
    {
        string Text(string name) => parameters.GetValueOrDefault(name)?.ToString() ?? "";
        var file = workspaces.Folder(Text("tenantId"), Text("workspaceId")) is { } folder ? DaemonWorkspaces.Inside(folder, Text("path")) : null;
        return file is not null && File.Exists(file)
            ? ToolResult.Ok(content: await File.ReadAllTextAsync(file, cancellationToken))
            : ToolResult.Error($"No file '{Text("path")}' in workspace '{Text("workspaceId")}'", ToolErrorKind.NotFound);
    }
}
