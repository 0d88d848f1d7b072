/*
 * Switches the window between a compact login layout (borderless, transparent, fixed size) and a
 * full shell layout (decorated, resizable, with minimum sizes), following the ShellViewModel set
 * as its data context. It subscribes to that view model's PropertyChanged when the data context is
 * set and unsubscribes when the data context changes or the window closes.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BraneRen.Milanor.Client.Avalonia.ViewModels;

namespace BraneRen.Milanor.Client.Avalonia.Views;

/// <summary>
/// Window with the desktop shell lifecycle behavior.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The view model currently subscribed to; null when none, which makes DetachShell a no-op.
    /// </summary>
    private ShellViewModel? _shell;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first removes the handler from a replaced view model and prevents double
        // subscription.
        DetachShell();
        if (DataContext is ShellViewModel shell)
        {
            _shell = shell;
            shell.PropertyChanged += OnShellPropertyChanged;
            ApplyWindowSize(shell.IsLoginVisible);
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        DetachShell();
        base.OnClosed(e);
    }

    private void DetachShell()
    {
        if (_shell is null)
        {
            return;
        }
        _shell.PropertyChanged -= OnShellPropertyChanged;
        _shell = null;
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsAuthenticated triggers a resize, but the layout is chosen from IsLoginVisible.
        if (e.PropertyName == nameof(ShellViewModel.IsAuthenticated)
            && sender is ShellViewModel shell)
        {
            ApplyWindowSize(shell.IsLoginVisible);
        }
    }

    private void ApplyWindowSize(bool isLogin)
    {
        // Falls back to the primary screen when the window is not yet placed on one.
        global::Avalonia.Platform.Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (isLogin && WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        WindowDecorations = isLogin ? WindowDecorations.None : WindowDecorations.Full;
        TransparencyLevelHint = isLogin
            ? new[] { WindowTransparencyLevel.Transparent }
            : new[] { WindowTransparencyLevel.None };
        if (isLogin) Background = global::Avalonia.Media.Brushes.Transparent;
        else ClearValue(BackgroundProperty);
        var clientSize = isLogin ? new Size(944, 532) : new Size(1320, 880);
        // Chrome is the frame size minus the client size, or zero when FrameSize is null, clamped
        // to non-negative.
        var chrome = FrameSize is { } frameSize ? frameSize - ClientSize : default;
        double chromeWidth = Math.Max(0, chrome.Width);
        double chromeHeight = Math.Max(0, chrome.Height);
        if (screen is not null)
        {
            // Caps the size to the working area in device-independent units. Example: 1920x1080
            // pixels at scaling 1.5 gives 1280x720, so with no chrome the 1320x880 shell becomes
            // 1280x720.
            clientSize = new Size(
                Math.Min(clientSize.Width, Math.Max(1, screen.WorkingArea.Width / screen.Scaling - chromeWidth)),
                Math.Min(clientSize.Height, Math.Max(1, screen.WorkingArea.Height / screen.Scaling - chromeHeight)));
        }
        // Minimums never exceed the capped size, so a small screen cannot force the window larger
        // than its working area.
        MinWidth = isLogin ? 0 : Math.Min(1080, clientSize.Width);
        MinHeight = isLogin ? 0 : Math.Min(720, clientSize.Height);
        CanResize = !isLogin;
        Width = clientSize.Width;
        Height = clientSize.Height;
        if (IsVisible && screen is not null && WindowState == WindowState.Normal)
        {
            // Converts back to physical pixels, rounding up, to centre the outer frame in the
            // working area.
            var outerSize = new PixelSize(
                (int)Math.Ceiling((clientSize.Width + chromeWidth) * screen.Scaling),
                (int)Math.Ceiling((clientSize.Height + chromeHeight) * screen.Scaling));
            Position = screen.WorkingArea.CenterRect(new PixelRect(0, 0, outerSize.Width, outerSize.Height)).Position;
        }
        if (!isLogin && IsVisible && OperatingSystem.IsWindows() && Icon is { } icon)
        {
            // Clearing and restoring the icon sets the property again after the shell layout is
            // applied.
            SetCurrentValue(IconProperty, null);
            SetCurrentValue(IconProperty, icon);
        }
    }
}
