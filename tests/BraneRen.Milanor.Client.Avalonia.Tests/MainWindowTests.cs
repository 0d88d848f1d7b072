/*
 * HeadlessApp gives the headless session the client's App with its resources and styles. The test
 * opens MainWindow over a shell whose session store points into an empty folder. It then checks
 * that the login view is visible and bound to shell.Login.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.VisualTree;
using BraneRen.Milanor.Client.Avalonia;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Avalonia.Views;
using Xunit;

namespace BraneRen.Milanor.Client.Avalonia.Tests;

/// <summary>The desktop client's App (its resources and styles) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// DesktopFixture passes this type to HeadlessUnitTestSession.StartNew.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

[Collection(nameof(DesktopCollection))]
public sealed class MainWindowTests(DesktopFixture desktop)
{
    [Fact]
    public async Task Start_without_a_session_opens_the_main_window_on_the_login_view()
    {
        // The new folder holds no session file, so the shell starts signed out. The finally block
        // deletes the folder even when an assertion fails.
        var stateDirectory = Directory.CreateTempSubdirectory("milanor-desktop-").FullName;
        var session = desktop.Session;
        try
        {
            // The body is synchronous, so the plain Dispatch overload is enough here and RunAsync
            // is not needed.
            await session.Dispatch(() =>
            {
                using var shell = new ShellViewModel(new DesktopSessionStore(Path.Combine(stateDirectory, "desktop-session.json")));
                var window = new MainWindow { DataContext = shell };
                window.Show();

                var login = window.GetVisualDescendants().OfType<LoginView>().Single();
                Assert.True(login.IsEffectivelyVisible);
                Assert.Same(shell.Login, login.DataContext);
                Assert.False(shell.IsAuthenticated);
                window.Close();
            }, CancellationToken.None);
        }
        finally
        {
            Directory.Delete(stateDirectory, recursive: true);
        }
    }
}
