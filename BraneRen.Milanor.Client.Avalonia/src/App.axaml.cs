using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Avalonia.ViewModels;
using BraneRen.Milanor.Client.Avalonia.Views;

namespace BraneRen.Milanor.Client.Avalonia;

public partial class App : global::Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The shell is built on the UI thread with the session store (MILANOR_DESKTOP_STATE_DIR or
    /// the user's application data) and disposed when the desktop lifetime exits.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            var shell = new ShellViewModel(
                new DesktopSessionStore(),
                null,
                (uri, ct) => WeChatAuthorizationWindow.ShowAsync(window, uri, ct));
            window.DataContext = shell;
            desktop.MainWindow = window;
            desktop.Exit += (_, _) => shell.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
