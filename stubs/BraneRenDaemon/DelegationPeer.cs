// Stand-in for 行之's delegation peer: the HTTP API under delegation/v1/ that 共工's
// MilanorBraneRenDelegationClient (BraneRen.Milanor.DaemonAdapter) calls, and the local pairing pipe
// of LocalDelegationPairingProtocol. The 行之 user's side is two admin routes: POST
// delegation/v1/admin/offers ("生成并复制": a pairing text, valid 10 minutes, once) and DELETE
// delegation/v1/admin/pairings (ends every authorization; its token then gets authorization_ended).
// A pairing text is "{this daemon}/delegation/v1/#{code}". Over the pipe the stand-in confirms the
// workspace itself (行之 asks its user) and hands back a pairing text and a resume token; a later
// request with that token resumes the same authorization. A run is started by 共工 for a claimed
// assignment, proposes a plan made from the requirements it was given, waits for the plan's
// approval, then writes the deliverable (a Markdown file of the title, requirements and plan) into
// the daemon's FileToolArtifactStore under a run slot of TenantGovernanceService.
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using BraneRen.Core.Governance;
using BraneRen.Core.Interfaces;
using BraneRen.Daemon.Contracts;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BraneRen.Stubs.BraneRenDaemon;

public sealed record DelegationPairRequest(string Code, string Scope);
public sealed record DelegationStartRequest(string OperationId, Guid TaskId, Guid AssignmentId, int TaskRevision, int TaskVersion, string Title, string Requirements);
public sealed record DelegationApproveRequest(string PlanId);

public sealed class DelegationPeer(FileToolArtifactStore artifacts, TenantGovernanceService governance, IConfiguration configuration, ILogger<DelegationPeer> logger)
{
    private const string Tenant = "local";
    private sealed record Offer(string? Scope, string? ResumePairingId, string? ResumeToken, DateTimeOffset ExpiresAt);
    private sealed record Plan(string PlanId, IReadOnlyList<string> Steps);
    private sealed record Artifact(string ArtifactId, string Name, long Size, string Sha256);
    private sealed record RunView(string RunId, string Status, Plan? Plan, string? Summary, Artifact? Artifact, DateTimeOffset UpdatedAt);

    private sealed class Pairing(string id, string scope)
    {
        public string Id { get; } = id;
        public string Scope { get; } = scope;
        public DateTimeOffset ExpiresAt { get; set; }
        public bool Ended { get; set; }
        public Dictionary<string, Run> Runs { get; } = new(StringComparer.Ordinal);
    }

    private sealed class Run(string id, DelegationStartRequest request, Plan plan)
    {
        public string Id { get; } = id;
        public DelegationStartRequest Request { get; } = request;
        public Plan Plan { get; } = plan;
        public string Status { get; set; } = "awaitingApproval";
        public string? Summary { get; set; }
        public Artifact? Artifact { get; set; }
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public CancellationTokenSource Work { get; } = new();
        public bool IsActive => Status is "awaitingApproval" or "running";
        public RunView View() => new(Id, Status, Plan, Summary, Artifact, UpdatedAt);
    }

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Offer> _offers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Pairing> _pairings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Pairing> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _resumeTokens = new(StringComparer.Ordinal);
    private string Workspace => configuration["Delegation:Workspace"] ?? "默认工作区";

    public static void Map(WebApplication app)
    {
        var peer = app.Services.GetRequiredService<DelegationPeer>();
        var api = app.MapGroup("/delegation/v1");
        api.MapPost("/admin/offers", (HttpContext http) =>
        {
            var (pairing, expiresAt) = peer.CreateOffer($"{http.Request.Scheme}://{http.Request.Host}/", null, null, null);
            return Results.Ok(new { pairing, expiresAt });
        });
        api.MapDelete("/admin/pairings", () => { peer.EndAll(); return Results.NoContent(); });
        api.MapPost("/pairings", (DelegationPairRequest request) => peer.Pair(request));
        api.MapPost("/runs", (DelegationStartRequest request, HttpContext http) => peer.ForPairing(http, pairing => peer.Start(pairing, request)));
        api.MapGet("/runs/{runId}", (string runId, HttpContext http) => peer.ForRun(http, runId, peer.Read));
        api.MapPost("/runs/{runId}/plan/approve", (string runId, DelegationApproveRequest request, HttpContext http) => peer.ForRun(http, runId, run => peer.Approve(run, request.PlanId)));
        api.MapPost("/runs/{runId}/cancel", (string runId, HttpContext http) => peer.ForRun(http, runId, peer.Cancel));
        api.MapGet("/runs/{runId}/artifact", (string runId, HttpContext http) => peer.ForRun(http, runId, run => run.Artifact is { } artifact
            ? Results.Stream(async output => await peer.CopyArtifactAsync(artifact, output, http.RequestAborted), "application/octet-stream", artifact.Name)
            : Error(404, "artifact_not_found")));
        if (!string.Equals(app.Configuration["Delegation:LocalPairing"], "false", StringComparison.OrdinalIgnoreCase))
            app.Lifetime.ApplicationStarted.Register(() => _ = peer.ServeLocalPairingAsync(app.Services.GetRequiredService<IServer>(), app.Lifetime.ApplicationStopping));
    }

    private static IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);
    private static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    private static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private (string Pairing, DateTimeOffset ExpiresAt) CreateOffer(string baseUrl, string? scope, string? resumePairingId, string? resumeToken)
    {
        var code = Secret();
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
        lock (_gate) _offers[code] = new Offer(scope, resumePairingId, resumeToken, expiresAt);
        return ($"{baseUrl}delegation/v1/#{code}", expiresAt);
    }

    private IResult Pair(DelegationPairRequest request)
    {
        if (!LocalDelegationPairingProtocol.IsKey(request.Scope)) return Error(400, "invalid_scope");
        var token = Secret();
        Pairing pairing;
        lock (_gate)
        {
            // A code is used once, whatever the outcome.
            if (!_offers.Remove(request.Code ?? "", out var offer) || offer.ExpiresAt <= DateTimeOffset.UtcNow || offer.Scope is not null && offer.Scope != request.Scope)
                return Error(400, "pairing_invalid");
            pairing = offer.ResumePairingId is { } id && _pairings.TryGetValue(id, out var resumed) && !resumed.Ended && resumed.Scope == request.Scope
                ? resumed : new Pairing(Guid.NewGuid().ToString("N"), request.Scope);
            _pairings[pairing.Id] = pairing;
            pairing.ExpiresAt = DateTimeOffset.UtcNow.AddHours(double.TryParse(configuration["Delegation:PairingHours"], out var hours) ? hours : 12);
            foreach (var old in _tokens.Where(entry => entry.Value == pairing).Select(entry => entry.Key).ToList()) _tokens.Remove(old);
            _tokens[Hash(token)] = pairing;
            if (offer.ResumeToken is not null) _resumeTokens[offer.ResumeToken] = pairing.Id;
        }
        return Results.Ok(new { pairingId = pairing.Id, accessToken = token, workspace = Workspace, expiresAt = pairing.ExpiresAt });
    }

    private void EndAll()
    {
        lock (_gate) foreach (var pairing in _pairings.Values) pairing.Ended = true;
    }

    private IResult ForPairing(HttpContext http, Func<Pairing, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        Pairing? pairing = null;
        lock (_gate)
        {
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && _tokens.TryGetValue(Hash(header[7..].Trim()), out var found) &&
                !found.Ended && found.ExpiresAt > DateTimeOffset.UtcNow) pairing = found;
        }
        return pairing is null ? Error(401, "authorization_ended") : handle(pairing);
    }

    private IResult ForRun(HttpContext http, string runId, Func<Run, IResult> handle) => ForPairing(http, pairing =>
    {
        Run? run;
        lock (_gate) pairing.Runs.TryGetValue(runId, out run);
        return run is null ? Error(404, "run_not_found") : handle(run);
    });

    private IResult Start(Pairing pairing, DelegationStartRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OperationId) || string.IsNullOrWhiteSpace(request.Title) || string.IsNullOrWhiteSpace(request.Requirements))
            return Error(400, "invalid_request");
        lock (_gate)
        {
            // The same operation id under one pairing is the same start: it returns the run it made.
            if (pairing.Runs.Values.FirstOrDefault(run => run.Request.OperationId == request.OperationId) is { } existing) return Results.Ok(existing.View());
            var steps = new List<string> { $"核对「{request.Title}」接取版本 {request.TaskVersion} 的任务要求" };
            // One step per paragraph of the requirements, named by its first line.
            foreach (var part in request.Requirements.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                steps.Add("落实：" + (part.Split('\n')[0] is { Length: > 40 } line ? line[..40] + "…" : part.Split('\n')[0]));
            steps.Add($"生成交付文件「{FileName(request.Title)}」");
            var run = new Run(Guid.NewGuid().ToString("N"), request, new Plan(Guid.NewGuid().ToString("N"), steps));
            pairing.Runs[run.Id] = run;
            logger.LogInformation("Delegated run {RunId} for assignment {AssignmentId} awaits plan approval", run.Id, request.AssignmentId);
            return Results.Ok(run.View());
        }
    }

    private IResult Approve(Run run, string planId)
    {
        lock (_gate)
        {
            if (run.Status != "awaitingApproval") return Error(409, "plan_not_pending");
            if (run.Plan.PlanId != planId) return Error(409, "plan_changed");
            run.Status = "running";
            run.UpdatedAt = DateTimeOffset.UtcNow;
            _ = Task.Run(() => WorkAsync(run));
            return Results.Ok(run.View());
        }
    }

    private IResult Read(Run run)
    {
        lock (_gate) return Results.Ok(run.View());
    }

    private IResult Cancel(Run run)
    {
        lock (_gate)
        {
            if (run.IsActive)
            {
                run.Status = "cancelled";
                run.Summary = "共工请求停止，行之已停止本次执行。";
                run.UpdatedAt = DateTimeOffset.UtcNow;
                run.Work.Cancel();
            }
            return Results.Ok(run.View());
        }
    }

    private async Task WorkAsync(Run run)
    {
        var identity = TenantIdentity.From(Tenant, "delegation:" + run.Request.AssignmentId, ["delegation"]);
        var slot = governance.TryReserveRun(identity);
        if (!slot.Allowed)
        {
            Finish(run, "failed", slot.Message, null);
            return;
        }
        try
        {
            var request = run.Request;
            var name = FileName(request.Title);
            var body = new StringBuilder($"# {request.Title}\n\n任务 {request.TaskId} · 接取单 {request.AssignmentId} · 版本 {request.TaskVersion}\n\n{request.Requirements}\n\n## 执行计划\n");
            for (var index = 0; index < run.Plan.Steps.Count; index++) body.Append($"{index + 1}. {run.Plan.Steps[index]}\n");
            var stored = await artifacts.PutAsync(new ToolArtifact { ArtifactId = "delegation-" + run.Id, Kind = ToolArtifactKind.File, Name = name, MediaType = "text/markdown", WorkspaceId = Workspace },
                new MemoryStream(Encoding.UTF8.GetBytes(body.ToString())), Tenant, run.Work.Token);
            Finish(run, "completed", $"已按 {run.Plan.Steps.Count} 个步骤完成「{request.Title}」，成果为 {name}。", new Artifact(stored.ArtifactId, name, stored.Length ?? 0, stored.Digest));
        }
        catch (OperationCanceledException) when (run.Work.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Finish(run, "failed", "行之无法写入成果：" + error.Message, null);
        }
        finally
        {
            governance.ReleaseRun(identity);
        }
    }

    private void Finish(Run run, string status, string summary, Artifact? artifact)
    {
        lock (_gate)
        {
            if (run.Status != "running") return;
            (run.Status, run.Summary, run.Artifact, run.UpdatedAt) = (status, summary, artifact, DateTimeOffset.UtcNow);
        }
    }

    private async Task CopyArtifactAsync(Artifact artifact, Stream output, CancellationToken ct)
    {
        string? token = null;
        do
        {
            var page = await artifacts.ReadPageAsync(artifact.ArtifactId, FileToolArtifactStore.DefaultPageSize, token, Tenant, ct) ?? throw new FileNotFoundException(artifact.ArtifactId);
            await output.WriteAsync(page.Content, ct);
            token = page.NextContinuationToken;
        } while (token is not null);
    }

    private static string FileName(string title)
    {
        var name = new string(title.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray());
        return (name.Length > 60 ? name[..60] : name) + ".md";
    }

    /// <summary>Answers LocalDelegationPairingProtocol requests on the per-user pipe, one client at a time.</summary>
    private async Task ServeLocalPairingAsync(IServer server, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(LocalDelegationPairingProtocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException error)
            {
                // Another 行之 of this user already answers on the pipe.
                logger.LogWarning("Local delegation pairing is off: {Message}", error.Message);
                return;
            }
            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(ct);
                    var request = await LocalDelegationPairingProtocol.ReadAsync<LocalDelegationPairingRequest>(pipe, ct);
                    await LocalDelegationPairingProtocol.WriteAsync(pipe, OfferLocal(request, server.Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/"), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException)
                {
                    logger.LogWarning("Local delegation pairing failed: {Message}", error.Message);
                }
            }
        }
    }

    private LocalDelegationPairingResponse OfferLocal(LocalDelegationPairingRequest request, string baseUrl)
    {
        if (!LocalDelegationPairingProtocol.IsKey(request.Scope)) return new("invalid_request");
        string? resume = null;
        lock (_gate)
        {
            // A known resume token of this scope resumes its authorization; it is used once.
            if (LocalDelegationPairingProtocol.IsKey(request.ResumeToken) && _resumeTokens.Remove(request.ResumeToken, out var id) && _pairings.GetValueOrDefault(id)?.Scope == request.Scope) resume = id;
        }
        logger.LogInformation("共工 connects for \"{Title}\"; workspace {Workspace} confirmed", request.Title, Workspace);
        var token = Secret();
        return new("paired", CreateOffer(baseUrl, request.Scope, resume, token).Pairing, token);
    }
}
