using System.Net.Http.Json;
using Avalonia.Headless;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using BraneRen.Stubs.ModelService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

/// <summary>
/// The Milanor server on a loopback port with the model stand-in behind its model route, and the
/// desktop client's App on Avalonia's headless platform. Shells are created the way App creates
/// them, over a state folder of their own.
/// </summary>
public sealed class DesktopFixture : IAsyncLifetime
{
    private readonly WebApplicationFactory<Program> _server = new();
    private WebApplication _model = null!;

    public HeadlessUnitTestSession Session { get; } = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));

    public string ServerUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _server.UseKestrel(0);
        _server.StartServer();
        ServerUrl = MilanorApiClient.NormalizeBaseUrl(Address(_server.Services));
        _model = ModelServiceHost.Create(["--urls", "http://127.0.0.1:0"]);
        await _model.StartAsync();
        using var operations = await SignInAsync("ops-admin", "ops-admin-pass");
        await operations.SaveBusinessAgentConfigurationAsync(new BusinessAgentConfigurationRequest(
            new BusinessAgentRouteConfigurationRequest("openai_compatible", Address(_model.Services) + "/v1", "stand-in", "stand-in-key")),
            Guid.NewGuid().ToString("N"), CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        Session.Dispose();
        await _model.DisposeAsync();
        await _server.DisposeAsync();
    }

    /// <summary>A signed-in API client, for arranging what a test needs besides the screen under test.</summary>
    public async Task<MilanorApiClient> SignInAsync(string actorId, string password = "password-1", bool register = false)
    {
        var client = new MilanorApiClient(ServerUrl);
        if (register) await client.RegisterAsync(actorId, password, CancellationToken.None);
        else await client.LoginAsync(actorId, password, CancellationToken.None);
        return client;
    }

    /// <summary>A fresh account name.</summary>
    public static string NewActor(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A shell over its own state folder whose saved service address is this server.</summary>
    public ShellViewModel NewShell(out string stateDirectory)
    {
        stateDirectory = Directory.CreateTempSubdirectory("milanor-desktop-").FullName;
        var store = new DesktopSessionStore(Path.Combine(stateDirectory, "desktop-session.json"));
        store.Save(new DesktopSession { ApiBaseUrl = ServerUrl });
        return new ShellViewModel(store);
    }

    /// <summary>Signs in (or registers) through the login view model and waits for the main window's state.</summary>
    public static async Task SignInAsync(ShellViewModel shell, string actorId, string password = "password-1", bool register = false)
    {
        await WaitUntilAsync(() => shell.Login.SubmitCommand.CanExecute(null));
        if (register != shell.Login.IsRegisterMode) shell.Login.ToggleModeCommand.Execute(null);
        shell.Login.ActorId = actorId;
        shell.Login.Password = password;
        if (register) shell.Login.ConfirmPassword = password;
        shell.Login.SubmitCommand.Execute(null);
        await WaitUntilAsync(() => shell.IsAuthenticated, () => shell.Login.StatusText);
    }

    /// <summary>Lets the UI thread run until the condition holds (ten seconds at most).</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, Func<string>? describe = null)
    {
        for (var elapsed = 0; !condition(); elapsed += 20)
        {
            Assert.True(elapsed < 10_000, "Timed out. " + describe?.Invoke());
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Runs an async test body on the UI thread and waits for its end. Session.Dispatch has no
    /// Func&lt;Task&gt; overload: an async body binds to Dispatch&lt;Task&gt; and only its start is awaited.
    /// </summary>
    public Task RunAsync(Func<Task> body) => Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    private static string Address(IServiceProvider services)
        => services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
}

[CollectionDefinition(nameof(DesktopCollection))]
public sealed class DesktopCollection : ICollectionFixture<DesktopFixture>;
