// Stand-in for the local BraneRen daemon ("行之"), the program behind 008's gRPC contract, 006's
// public SDK and 共工's delegation client. One loopback port serves gRPC and HTTP, all over
// cleartext HTTP/2 (h2c with prior knowledge; curl needs --http2-prior-knowledge):
// - BraneRenDaemon: GetCompatibility (PublicSdkContract), GetTenantGovernance
//   (TenantGovernanceService), Acquire/ReleaseWorkspaceLease and Add/ListWorkspaceComments
//   (TeamCollaborationService), with the caller's tenant and subject taken from the bearer token
//   by Core's OidcTenantIdentityProvider (Identity:SharedSecret for HS256, or Identity:Issuer /
//   Identity:JwksUri for RS256); GetToolArtifact/ReadToolArtifactPage from a FileToolArtifactStore.
// - RemoteToolService.Execute: runs the named tool from the daemon's ToolRegistry, which holds
//   read_workspace_file (ReadWorkspaceFileTool).
// - workspace/{id}/capabilities, files, mutations: the remote workspace RemoteWorkspaceClient calls,
//   one folder per tenant and workspace under Daemon:DataDirectory; a mutation writes or deletes a
//   file there and advances the workspace's revision.
// - delegation/v1/...: the delegation peer (DelegationPeer.cs).
// Start: dotnet run --project stubs/BraneRenDaemon -- --urls http://127.0.0.1:5180 --Identity:SharedSecret=dev-secret
using System.Collections.Concurrent;
using BraneRen.Core.Collaboration;
using BraneRen.Core.Governance;
using BraneRen.Core.Interfaces;
using BraneRen.Core.Sdk;
using BraneRen.Core.Security;
using BraneRen.Core.Workspaces;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace BraneRen.Stubs.BraneRenDaemon;

public static class BraneRenDaemonHost
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The port speaks cleartext HTTP/2 only (prior knowledge, as gRPC clients send it): a
        // cleartext endpoint that also took HTTP/1.1 would answer h2 with HTTP_1_1_REQUIRED.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(listen => listen.Protocols = HttpProtocols.Http2));
        var settings = builder.Configuration;
        var data = Path.GetFullPath(settings["Daemon:DataDirectory"] ?? Path.Combine(Path.GetTempPath(), "braneren-daemon"));
        var identity = settings.GetSection("Identity");
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<ITenantIdentityProvider>(new OidcTenantIdentityProvider(new HttpClient(), new OidcTenantIdentityOptions(
            Required: true, Issuer: identity["Issuer"] ?? "", Audience: identity["Audience"] ?? "", JwksUri: identity["JwksUri"] ?? "", SharedSecret: identity["SharedSecret"] ?? "")));
        builder.Services.AddSingleton<CallerCheck>();
        builder.Services.AddSingleton(new TenantGovernanceService());
        builder.Services.AddSingleton(new TeamCollaborationService());
        builder.Services.AddSingleton(new FileToolArtifactStore(Path.Combine(data, "artifacts")));
        var workspaces = new DaemonWorkspaces(Path.Combine(data, "workspaces"));
        var tools = new ToolRegistry();
        tools.Register(new ReadWorkspaceFileTool(workspaces));
        builder.Services.AddSingleton(tools);
        builder.Services.AddSingleton(workspaces);
        builder.Services.AddSingleton<DelegationPeer>();
        var app = builder.Build();
        app.MapGrpcService<DaemonService>();
        app.MapGrpcService<RemoteToolHost>();
        MapWorkspace(app);
        DelegationPeer.Map(app);
        return app;
    }

    private static void MapWorkspace(WebApplication app)
    {
        var workspace = app.MapGroup("/workspace/{workspaceId}");
        workspace.MapGet("/capabilities", (string workspaceId, HttpContext http, CallerCheck callers, DaemonWorkspaces workspaces) => callers.ForWorkspace(http, workspaceId, workspaces,
            (tenant, _) => Results.Ok(new { workspaceId, tenantId = tenant, protocolVersion = PublicSdkContract.CurrentProtocolVersion, revision = workspaces.Revision(tenant, workspaceId), operations = new[] { "files", "mutations" } })));
        workspace.MapGet("/files", (string workspaceId, string? path, HttpContext http, CallerCheck callers, DaemonWorkspaces workspaces) => callers.ForWorkspace(http, workspaceId, workspaces, (_, folder) =>
        {
            if (DaemonWorkspaces.Inside(folder, path) is not { } target) return Results.Json(new { code = "path_outside_workspace" }, statusCode: 400);
            if (!Directory.Exists(target)) return Results.Json(new { code = "path_not_found" }, statusCode: 404);
            return Results.Ok(new DirectoryInfo(target).EnumerateFileSystemInfos().OrderBy(entry => entry.Name, StringComparer.Ordinal).Select(entry => new
            {
                path = Path.GetRelativePath(folder, entry.FullName).Replace('\\', '/'),
                isDirectory = entry is DirectoryInfo,
                length = entry is FileInfo file ? file.Length : 0,
                modifiedAtUtc = entry.LastWriteTimeUtc
            }));
        }));
        workspace.MapPost("/mutations", (string workspaceId, RemoteWorkspaceMutation mutation, HttpContext http, CallerCheck callers, DaemonWorkspaces workspaces) => callers.ForWorkspace(http, workspaceId, workspaces, (tenant, folder) =>
        {
            if (mutation.WorkspaceId != workspaceId || !string.Equals(mutation.TenantId, tenant, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new RemoteWorkspaceResult(false, "workspace_identity_mismatch", "Mutation names another workspace or tenant", ""), statusCode: 403);
            if (DaemonWorkspaces.Inside(folder, mutation.Path) is not { } target || target == folder)
                return Results.Json(new RemoteWorkspaceResult(false, "path_outside_workspace", "Mutation path is not a file of the workspace", ""), statusCode: 400);
            switch (mutation.Operation)
            {
                case "write": Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.WriteAllText(target, mutation.Content ?? ""); break;
                case "delete" when File.Exists(target): File.Delete(target); break;
                case "delete": return Results.Json(new RemoteWorkspaceResult(false, "path_not_found", "No such file in the workspace", ""), statusCode: 404);
                default: return Results.Json(new RemoteWorkspaceResult(false, "unsupported_operation", "Operation must be write or delete", ""), statusCode: 400);
            }
            return Results.Ok(new RemoteWorkspaceResult(true, "applied", "Mutation applied", workspaces.Advance(tenant, workspaceId).ToString()));
        }));
    }
}

/// <summary>Checks a caller: the protocol version asked for, the bearer token and the tenant it names.</summary>
public sealed class CallerCheck(ITenantIdentityProvider provider)
{
    public async Task<(TenantIdentity? Identity, string Code)> CheckAsync(string? authorization, string? tenantId, string? protocolVersion, CancellationToken ct)
    {
        if (!PublicSdkContract.Negotiate(protocolVersion).Compatible) return (null, "unsupported_protocol_version");
        var result = await provider.AuthenticateAsync(authorization, ct);
        if (result.Identity is not { } identity) return (null, result.Code);
        return string.Equals(identity.TenantId, tenantId?.Trim(), StringComparison.OrdinalIgnoreCase) ? (identity, result.Code) : (null, "tenant_mismatch");
    }

    public async Task<IResult> ForWorkspace(HttpContext http, string workspaceId, DaemonWorkspaces workspaces, Func<string, string, IResult> handle)
    {
        var headers = http.Request.Headers;
        var (identity, code) = await CheckAsync(headers.Authorization, headers["x-braneren-tenant-id"], headers["x-braneren-protocol-version"], http.RequestAborted);
        if (identity is null) return Results.Json(new { code }, statusCode: code == "tenant_mismatch" ? 403 : code == "unsupported_protocol_version" ? 400 : 401);
        return workspaces.Folder(identity.TenantId, workspaceId) is { } folder ? handle(identity.TenantId, folder) : Results.Json(new { code = "invalid_workspace_id" }, statusCode: 400);
    }
}

/// <summary>One folder and one mutation revision per tenant and workspace.</summary>
public sealed class DaemonWorkspaces(string root)
{
    private readonly ConcurrentDictionary<string, long> _revisions = new(StringComparer.Ordinal);

    public string? Folder(string tenantId, string workspaceId)
    {
        static bool Valid(string id) => id is { Length: > 0 and <= 128 } and not "." and not ".." && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');
        if (!Valid(tenantId) || !Valid(workspaceId)) return null;
        return Directory.CreateDirectory(Path.Combine(root, tenantId.ToLowerInvariant(), workspaceId)).FullName;
    }

    /// <summary>The full path of a path relative to a workspace folder, or null when it leads outside it.</summary>
    public static string? Inside(string folder, string? path)
    {
        var target = Path.GetFullPath(Path.Combine(folder, path ?? ""));
        return target == folder || target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? target : null;
    }

    public long Revision(string tenantId, string workspaceId) => _revisions.GetValueOrDefault(tenantId.ToLowerInvariant() + "/" + workspaceId);
    public long Advance(string tenantId, string workspaceId) => _revisions.AddOrUpdate(tenantId.ToLowerInvariant() + "/" + workspaceId, 1, (_, revision) => revision + 1);
}
