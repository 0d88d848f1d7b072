/*
 * A wrong password leaves the shell signed out with an error. Registering lands on the assistant
 * page. Logging out returns to login, and the same account can sign in again.
 */
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

[Collection(nameof(DesktopCollection))]
public sealed class ShellTests(DesktopFixture desktop)
{
    [Fact]
    public Task A_wrong_password_is_reported_and_registering_then_logging_out_returns_to_login() => desktop.RunAsync(async () =>
    {
        using var shell = desktop.NewShell(out _);
        var actor = DesktopFixture.NewActor("desk");
        shell.Login.ActorId = actor;
        shell.Login.Password = "not-a-password";
        shell.Login.SubmitCommand.Execute(null);
        // The error flag can be set before the login command ends, so the wait also requires
        // IsBusy to clear.
        await DesktopFixture.WaitUntilAsync(() => shell.Login.StatusIsError && !shell.Login.IsBusy);
        Assert.False(shell.IsAuthenticated);

        await DesktopFixture.SignInAsync(shell, actor, register: true);
        Assert.IsType<AssistantViewModel>(shell.CurrentPage);
        shell.LogoutCommand.Execute(null);
        Assert.False(shell.IsAuthenticated);
        // Signing in again shows that logout reset the login form to a usable state.
        await DesktopFixture.SignInAsync(shell, actor);
    });
}
