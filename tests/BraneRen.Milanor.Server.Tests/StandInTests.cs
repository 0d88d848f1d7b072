/*
 * Starts two local hosts from the stubs projects, a model service and the sign-in providers, on
 * ports the operating system picks. It then builds the server with both provider configurations
 * pointed at the providers host. Some tests save a business-agent model route through the
 * operations API, then check intake, desktop inference runs and usage. Others walk both sign-in
 * flows, following redirects by hand. InitializeAsync runs before the tests, and DisposeAsync
 * stops the server before the two hosts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraneRen.Milanor.Contracts;
using BraneRen.Stubs.ModelService;
using BraneRen.Stubs.SignInProviders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraneRen.Milanor.Server.Tests;

/// <summary>The model route and the sign-in providers, served by the stand-ins under stubs/.</summary>
public class StandInTests : IAsyncLifetime
{
    private WebApplication _model = null!;
    private WebApplication _providers = null!;
    private WebApplicationFactory<Program> _server = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port; Address reads back the one actually
        // bound.
        _model = await StartAsync(ModelServiceHost.Create(["--urls", "http://127.0.0.1:0"]));
        // The TestIdentity setting goes to the providers host, which approves sign-ins for that
        // identity.
        _providers = await StartAsync(SignInProvidersHost.Create(["--urls", "http://127.0.0.1:0", "--Providers:TestIdentity=tester-42"]));
        var providers = Address(_providers);
        _server = new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
        {
            // Both providers share the one providers URL and the same client id and secret.
            foreach (var name in new[] { "WeChat", "Synetra" })
            {
                host.UseSetting($"Milanor:{name}:ProviderUrl", providers);
                host.UseSetting($"Milanor:{name}:ClientId", "milanor");
                host.UseSetting($"Milanor:{name}:ClientSecret", "milanor-secret");
            }
        });
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        await _model.DisposeAsync();
        await _providers.DisposeAsync();
    }

    [Fact]
    public async Task A_saved_model_route_answers_intake_and_desktop_inference_runs()
    {
        // A six-character suffix keeps the account name unique per run.
        var user = await ServerApi.RegisterAsync(_server, "model" + Guid.NewGuid().ToString("N")[..6]);
        // Before any route is saved, completing a begun run answers 503 model_unavailable.
        await user.FailAsync(HttpStatusCode.ServiceUnavailable, "model_unavailable", HttpMethod.Post, "/api/milanor/desktop/inference/runs/complete",
            await BeginRunAsync(user, "run-without-model"));

        var operatorApi = await ServerApi.OperatorAsync(_server);
        var saved = await ServerApi.Read<BusinessAgentConfigurationResponse>(await operatorApi.SendAsync(HttpMethod.Put,
            "/api/milanor/operations/business-agent/configuration",
            new BusinessAgentConfigurationRequest(new BusinessAgentRouteConfigurationRequest("openai_compatible", Address(_model) + "/v1", "stand-in", "secret-key"))));
        Assert.True(saved.Server.ApiKeyConfigured && saved.Server.IsConfigured);
        // The saved key text does not appear anywhere in the configuration as read back.
        Assert.DoesNotContain("secret-key", await operatorApi.Http.GetStringAsync("/api/milanor/operations/business-agent/configuration"));

        var intake = await user.PostAsync<TaskIntakeResponse>("/api/milanor/assistant/intake", new TaskIntakeRequest("帮我找人线上整理会议纪要，预算 50 元"));
        Assert.False(intake.Analysis.DemoRuleBased);
        // The analysis names the configured model and takes the suggested reward of 50 from the
        // budget stated in the request text.
        Assert.Equal(("stand-in", 50m), (intake.Analysis.Model, intake.Analysis.SuggestedRewardAmount));
        Assert.Equal("online", intake.ExtractedFields["modality"].GetString());

        // Begin and complete form a pair; the reply content contains the message text that was
        // sent.
        var completion = await user.PostAsync<JsonElement>("/api/milanor/desktop/inference/runs/complete", await BeginRunAsync(user, "desktop-run"));
        Assert.Contains("你好", completion.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString());
        await user.PostAsync<JsonElement>("/api/milanor/desktop/inference/runs/close", new { runId = "desktop-run", purpose = "desktop_agent" });
        // Once closed, the run id is no longer known, so completing it again answers 404.
        await user.FailAsync(HttpStatusCode.NotFound, "not_found", HttpMethod.Post, "/api/milanor/desktop/inference/runs/complete",
            new { runId = "desktop-run", purpose = "desktop_agent", payload = new { messages = Array.Empty<object>() } });
        var usage = await operatorApi.GetAsync<AgentUsageSummaryResponse>("/api/milanor/operations/agent-usage/summary");
        // Usage is bucketed by agent type and model, and the desktop run shows up under the
        // configured model.
        Assert.Contains(usage.Buckets, bucket => bucket.AgentType == "desktop_agent" && bucket.Model == "stand-in");
    }

    [Fact]
    public async Task An_unreachable_model_route_answers_model_unavailable()
    {
        var user = await ServerApi.RegisterAsync(_server, "down" + Guid.NewGuid().ToString("N")[..6]);
        var operatorApi = await ServerApi.OperatorAsync(_server);
        await ServerApi.Read<BusinessAgentConfigurationResponse>(await operatorApi.SendAsync(HttpMethod.Put, "/api/milanor/operations/business-agent/configuration",
            new BusinessAgentConfigurationRequest(new BusinessAgentRouteConfigurationRequest("openai_compatible", "http://127.0.0.1:1/v1", "stand-in", "secret-key"))));
        await user.FailAsync(HttpStatusCode.ServiceUnavailable, "model_unavailable", HttpMethod.Post, "/api/milanor/assistant/intent", new AssistantIntentRequest("帮我找人翻译一份合同"));
    }

    [Fact]
    public async Task Synetra_and_WeChat_sign_in_complete_for_the_test_identity()
    {
        // The verifier is 32 random bytes as 64 hex characters; the session request sends the hex
        // SHA-256 of its ASCII bytes.
        var verifier = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // With redirects off, the test can read each Location header and follow it itself.
        var anonymous = _server.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var session = await ServerApi.Read<SynetraDesktopSessionResponse>(await anonymous.PostAsJsonAsync("/api/milanor/auth/synetra/desktop/session",
            new SynetraDesktopSessionRequest(Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))));
        var page = await FollowProviderAsync(anonymous, session.AuthorizationUrl);
        // Takes the first run of eight digits on the callback page as the code.
        var code = Regex.Match(page, @"\d{8}").Value;
        // Redeeming with a verifier other than the one whose hash was sent is refused with 401.
        var wrong = await anonymous.PostAsJsonAsync("/api/milanor/auth/synetra/desktop/redeem", new SynetraDesktopRedeemRequest(session.AttemptId, new string('0', 64), code));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        var synetra = await ServerApi.Read<LoginResponse>(await anonymous.PostAsJsonAsync("/api/milanor/auth/synetra/desktop/redeem",
            new SynetraDesktopRedeemRequest(session.AttemptId, verifier, code)));
        Assert.StartsWith("synetra-", synetra.ActorId);

        var weChat = await ServerApi.Read<WeChatLoginSessionResponse>(await anonymous.PostAsJsonAsync("/api/milanor/auth/wechat/session", new WeChatLoginSessionRequest("desktop")));
        // Polling before the provider has approved reports authorization_pending.
        var pending = await ServerApi.Read<WeChatLoginStatusResponse>(await anonymous.PostAsJsonAsync("/api/milanor/auth/wechat/token", new WeChatLoginPollRequest(weChat.PollToken)));
        Assert.Equal("authorization_pending", pending.Status);
        await FollowProviderAsync(anonymous, weChat.AuthorizationUrl);
        // After the provider round trip, the same poll token reports approved along with a login.
        var approved = await ServerApi.Read<WeChatLoginStatusResponse>(await anonymous.PostAsJsonAsync("/api/milanor/auth/wechat/token", new WeChatLoginPollRequest(weChat.PollToken)));
        Assert.Equal("approved", approved.Status);
        Assert.StartsWith("wx-", approved.Login!.ActorId);
    }

    /// <summary>Opens the server's authorize page, lets the provider approve, and returns the server's callback page.</summary>
    private static async Task<string> FollowProviderAsync(HttpClient server, string authorizationUrl)
    {
        // The server answers with a redirect to the provider, which the test does not follow
        // automatically.
        var toProvider = await server.GetAsync(authorizationUrl);
        // The factory client only reaches the in-process server, so a real HttpClient stands in
        // for the browser at the provider's address.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = await browser.GetAsync(toProvider.Headers.Location);
        // Only the path and query are kept, because the callback must go back through the
        // in-process client.
        var callback = await server.GetAsync(back.Headers.Location!.PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, callback.StatusCode);
        return await callback.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Begins a run with a 4096-token budget and a five-minute expiry, then returns the body that
    /// completes it.
    /// </summary>
    private static async Task<object> BeginRunAsync(ServerApi user, string runId)
    {
        await user.PostAsync<JsonElement>("/api/milanor/desktop/inference/runs/begin",
            new { runId, purpose = "desktop_agent", tokenBudget = 4096, expiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        return new { runId, purpose = "desktop_agent", payload = new { messages = new[] { new { role = "user", content = "你好" } }, max_tokens = 256 } };
    }

    private static async Task<WebApplication> StartAsync(WebApplication app)
    {
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Returns the first bound address, which after startup holds the real port chosen for port 0.
    /// </summary>
    private static string Address(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
}
