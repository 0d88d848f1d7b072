/*
 * A shared xUnit class fixture starts the Milanor server in memory through WebApplicationFactory
 * and a model service host on a loopback port. Before any test runs, it signs in as the operations
 * account and points the server's business agent route at that host. Tests get API clients from
 * Client or RegisterAsync, publish tasks with PublishAsync, build desktop hosts in folders under
 * Root with HostAsync, and poll runs with WaitAsync. DisposeAsync stops both servers and deletes
 * Root. RequestRecorder is a handler that tests place in a client's pipeline to watch requests or
 * to drop one answer.
 */
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using BraneRen.Stubs.ModelService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraneRen.Milanor.Client.Tests;

/// <summary>
/// The Milanor server in process, with its model route pointed at the model stand-in on loopback,
/// and a scratch folder for desktop state.
/// </summary>
public sealed class ClientFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync and null until then.
    /// </summary>
    private WebApplication _model = null!;
    public WebApplicationFactory<Program> Server { get; } = new();
    /// <summary>
    /// A new GUID per fixture instance keeps separate fixtures from sharing desktop state in the
    /// temp folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "milanor-client-tests", Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        _model = ModelServiceHost.Create(["--urls", "http://127.0.0.1:0"]);
        await _model.StartAsync();
        // Port 0 was requested, so the real address is read from the server's address feature.
        var address = _model.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        using var operations = Client();
        await operations.LoginAsync("ops-admin", "ops-admin-pass", default);
        // The route is OpenAI-compatible at the host's /v1 path; like every write in this fixture,
        // the call gets a fresh Id() as its extra string argument.
        await operations.SaveBusinessAgentConfigurationAsync(new BusinessAgentConfigurationRequest(
            new BusinessAgentRouteConfigurationRequest("openai_compatible", address + "/v1", "stand-in", "key")), Id(), default);
    }

    public async Task DisposeAsync()
    {
        // The Milanor server is disposed before the model host it calls, and the scratch folder is
        // deleted last and recursively.
        await Server.DisposeAsync();
        await _model.DisposeAsync();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    /// <summary>
    /// 32 hex digits without dashes; RegisterAsync takes the first 8 to make account names unique,
    /// such as "supplier" followed by eight hex digits.
    /// </summary>
    public static string Id() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The base URL is nominal, because requests go through the factory's in-memory handler with
    /// the given handlers chained in front of it.
    /// </summary>
    public MilanorApiClient Client(params DelegatingHandler[] handlers) => new("http://localhost", Server.CreateDefaultClient(handlers));

    public async Task<MilanorApiClient> RegisterAsync(string name, params DelegatingHandler[] handlers)
    {
        var client = Client(handlers);
        await client.RegisterAsync(name + Id()[..8], "password-1", default);
        return client;
    }

    /// <summary>Tops up and publishes a generic online task through the desktop draft routes.</summary>
    public static async Task<TaskResponse> PublishAsync(MilanorApiClient requester, string title, decimal reward)
    {
        // The top-up equals the reward exactly, so the balance covers the task that is about to be
        // published.
        await requester.TopUpAsync(new TopUpRequest(reward), Id(), default);
        var validation = await requester.ValidateDraftAsync(Draft(title, reward), default);
        // A failing validation reports all its issue messages joined by ";".
        Assert.True(validation.IsValid, string.Join(";", validation.Issues.Select(issue => issue.Message)));
        // The validated draft is published together with the hash that validation returned for it.
        return (await requester.PublishDraftAsync(new PublishTaskDraftRequest(validation.Draft, validation.DraftHash, true), Id(), default)).Task!;
    }

    /// <summary>
    /// The description is the title plus a fixed suffix, and the requirements JSON sets an online
    /// task with a goal, a time window and an acceptance criterion.
    /// </summary>
    public static TaskDraftRequest Draft(string title, decimal reward) => new(title, title + "，交付一页 Word 纪要",
        RequirementsJson: """{"modality":"online","goal":"整理纪要","time_window":"2030-01-05 09:00 至 2030-01-05 18:00","acceptance_criteria":"一页纪要"}""",
        RewardAmount: reward);

    /// <summary>A desktop host for this account, the way the desktop client joins it, activated for its session.</summary>
    public async Task<DesktopLocalHost> HostAsync(MilanorApiClient api, string folder, long generation = 1)
    {
        // Workspace and runtime are sibling folders under the given folder, so a second host built
        // on the same folder name reads the state the first one saved.
        var workspace = Path.Combine(Root, folder, "workspace");
        var host = new DesktopLocalHost(new LocalCapabilityGateway(new MilanorBusinessActions(api, workspace), workspace),
            new MilanorInferenceGateway(api), Path.Combine(Root, folder, "runtime"));
        await host.InitializeAsync();
        // ActorId and ExpiresAt are set only after sign-in. A later call with a higher generation
        // revokes the grants of the earlier one.
        await host.ActivateSessionAsync(new LocalSessionIdentity(api.ActorId!, api.BaseUrl, generation, api.ExpiresAt!.Value));
        return host;
    }

    /// <summary>
    /// Polls up to 200 times at 50 ms intervals, about 10 seconds in all, and passes the client
    /// token when one is given.
    /// </summary>
    public static async Task<LocalRunSnapshot> WaitAsync(DesktopLocalHost host, string runId, Func<LocalRunSnapshot, bool> done, string? token = null)
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var run = await host.GetRunAsync(runId, token);
            if (done(run)) return run;
            await Task.Delay(50);
        }
        // On timeout, the message lists every event of the run as "kind: text" lines, showing
        // where it stalled.
        throw new TimeoutException(string.Join("\n", (await host.GetRunAsync(runId, token)).Events.Select(item => item.Kind + ": " + item.Text)));
    }
}

/// <summary>Records each request's headers, and can let a request reach the server but lose its answer.</summary>
public sealed class RequestRecorder : DelegatingHandler
{
    /// <summary>
    /// Every request sent through this handler, in order.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];
    /// <summary>
    /// A path suffix; the next request whose path ends with it has its answer dropped.
    /// </summary>
    public string? LoseAnswerOf { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // The request reaches the server and is answered before the exception is thrown, so the
        // server applies the change while the caller sees a failure.
        var response = await base.SendAsync(request, cancellationToken);
        if (LoseAnswerOf is { } path && request.RequestUri!.AbsolutePath.EndsWith(path, StringComparison.Ordinal))
        {
            // Cleared before throwing, so only one answer is lost and later retries go through.
            LoseAnswerOf = null;
            throw new HttpRequestException("connection reset");
        }
        return response;
    }
}
