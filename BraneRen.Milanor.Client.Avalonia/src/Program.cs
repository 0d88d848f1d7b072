/*
 * Starts the desktop app. It builds the Avalonia app with platform detection, the Inter font and
 * trace logging, and returns the classic lifetime's exit code.
 */
using Avalonia;

namespace BraneRen.Milanor.Client.Avalonia;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
