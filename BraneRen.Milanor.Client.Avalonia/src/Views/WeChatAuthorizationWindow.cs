/*
 * A modal window hosts an embedded WebView2 browser for WeChat sign-in on Windows. ShowAsync
 * checks the entry address, shows the dialog over its owner and rethrows any failure recorded
 * while the dialog was open; cancellation just closes it. When the window opens, InitializeAsync
 * creates a private WebView2 profile under the desktop state folder, attaches a controller to the
 * native window handle and navigates to the entry page. Navigation is limited to a few same-origin
 * paths and the official QR connect page, and popups, downloads, external schemes and most
 * permissions are blocked. Only the first failure is stored, and it closes the window; _closed
 * guards each async step that finishes late.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Runtime.InteropServices;

namespace BraneRen.Milanor.Client.Avalonia.Views;

internal sealed class WeChatAuthorizationWindow : Window
{
    /// <summary>
    /// ShowAsync requires the entry path to equal AuthorizePath. CallbackPath is one of the
    /// same-origin paths the browser may later reach.
    /// </summary>
    private const string AuthorizePath = "/api/milanor/auth/wechat/authorize";
    private const string CallbackPath = "/api/milanor/auth/wechat/callback";
    private readonly Uri _entryUri;
    private CoreWebView2Controller? _controller;
    /// <summary>
    /// Holds only the first failure, because Fail ignores any later one. ShowAsync throws it after
    /// the dialog closes.
    /// </summary>
    private InvalidOperationException? _failure;
    /// <summary>
    /// Set by the Closed handler. InitializeAsync checks it after each await, because the user can
    /// close the window while WebView2 is still starting.
    /// </summary>
    private bool _closed;

    private WeChatAuthorizationWindow(Uri entryUri)
    {
        _entryUri = entryUri;
        Title = "微信登录";
        Width = 540;
        Height = 660;
        MinWidth = 390;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Content = new TextBlock
        {
            Text = "正在打开微信授权页……",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Browser setup waits for Opened. InitializeAsync fails if no native handle is available.
        Opened += async (_, _) => await InitializeAsync();
        // The native browser is not laid out by Avalonia, so its bounds are updated by hand when
        // the window's size or position changes.
        SizeChanged += (_, _) => UpdateBrowserBounds();
        PositionChanged += (_, _) => UpdateBrowserBounds();
        // This handles Escape only while Avalonia has focus. The controller's
        // AcceleratorKeyPressed handler covers Escape pressed inside the browser.
        KeyDown += (_, args) => { if (args.Key == global::Avalonia.Input.Key.Escape) CloseIfOpen(); };
        Closed += (_, _) =>
        {
            _closed = true;
            // Nulling the controller makes UpdateBrowserBounds return early after the browser is
            // released.
            _controller?.Close();
            _controller = null;
        };
    }

    public static async Task ShowAsync(
        Window owner,
        Uri entryUri,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("当前系统暂不支持在桌面窗口内进行微信登录。");
        }

        if (!entryUri.IsAbsoluteUri || !IsSecure(entryUri)
            || entryUri.AbsolutePath != AuthorizePath
            || entryUri.Fragment.Length != 0)
        {
            throw new InvalidOperationException("共工服务返回的微信授权地址无效。");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var window = new WeChatAuthorizationWindow(entryUri);
        using IDisposable registration =
            cancellationToken.Register(() => Dispatcher.UIThread.Post(window.CloseIfOpen));
        await window.ShowDialog(owner);
        // A close by the user or by cancellation returns normally. Only a recorded failure is
        // thrown.
        if (window._failure is not null)
        {
            throw window._failure;
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // MILANOR_DESKTOP_STATE_DIR, when set, replaces the default folder under local
            // application data.
            string stateDir =
                Environment.GetEnvironmentVariable("MILANOR_DESKTOP_STATE_DIR")
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BraneRen.Milanor");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(stateDir, "wechat-webview"));
            if (_closed)
            {
                return;
            }

            IPlatformHandle? platformHandle = TryGetPlatformHandle();
            nint parentWindow = platformHandle?.Handle ?? IntPtr.Zero;
            if (parentWindow == IntPtr.Zero) throw new InvalidOperationException("无法取得微信授权窗口句柄。");
            CoreWebView2ControllerOptions options =
                environment.CreateCoreWebView2ControllerOptions();
            // A named profile in InPrivate mode does not keep its browsing data after the session.
            options.ProfileName = "WeChatSignIn";
            options.IsInPrivateModeEnabled = true;
            CoreWebView2Controller controller =
                await environment.CreateCoreWebView2ControllerAsync(parentWindow, options);
            if (_closed)
            {
                controller.Close();
                return;
            }
            _controller = controller;
            ConfigureBrowser(controller.CoreWebView2);
            // Keys pressed while the browser has focus reach WebView2, not the window's KeyDown
            // handler. 0x1B is the Windows virtual-key code for Escape.
            controller.AcceleratorKeyPressed += (_, args) =>
            {
                const uint VirtualEscape = 0x1B;
                if (args.VirtualKey == VirtualEscape
                    && args.KeyEventKind == CoreWebView2KeyEventKind.KeyDown)
                {
                    args.Handled = true;
                    Dispatcher.UIThread.Post(CloseIfOpen);
                }
            };
            // Bounds are set before the browser is made visible and navigates.
            UpdateBrowserBounds();
            controller.IsVisible = true;
            controller.CoreWebView2.Navigate(_entryUri.AbsoluteUri);
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException
                or COMException or DllNotFoundException or BadImageFormatException
                or InvalidOperationException or WebView2RuntimeNotFoundException
                or NotSupportedException or TypeInitializationException)
        {
            // Only the setup errors listed in the filter become a user-facing failure. Any other
            // exception leaves the Opened handler unhandled.
            Fail("无法打开微信授权窗口，请检查 Microsoft Edge WebView2 Runtime 是否已安装并更新。", error);
        }
    }

    private void ConfigureBrowser(CoreWebView2 browser)
    {
        // Host bridges, dev tools, context menus, browser shortcuts, autofill, password saving,
        // built-in error pages and script dialogs are all turned off.
        browser.Settings.IsWebMessageEnabled = false;
        browser.Settings.AreHostObjectsAllowed = false;
        browser.Settings.AreDevToolsEnabled = false;
        browser.Settings.AreDefaultContextMenusEnabled = false;
        browser.Settings.AreBrowserAcceleratorKeysEnabled = false;
        browser.Settings.IsGeneralAutofillEnabled = false;
        browser.Settings.IsPasswordAutosaveEnabled = false;
        browser.Settings.IsBuiltInErrorPageEnabled = false;
        browser.Settings.AreDefaultScriptDialogsEnabled = false;
        // Every navigation start is checked. A target that cannot be parsed, or is not allowed, is
        // cancelled and ends the sign-in with a failure.
        browser.NavigationStarting += (_, args) =>
        {
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? target)
                && IsAllowedNavigation(_entryUri, target))
            {
                return;
            }

            args.Cancel = true;
            Fail("微信授权页尝试跳转到非预期地址，请重新发起登录。");
        };
        browser.NavigationCompleted += (_, args) =>
        {
            // OperationCanceled is excluded so that a navigation cancelled above is not also
            // reported as a network error.
            if (!args.IsSuccess
                && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                Fail("无法加载微信授权页，请检查网络后重试。");
            }
        };
        browser.ProcessFailed += (_, args) =>
        {
            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Fail("微信授权窗口已中断，请重新发起登录。");
            }
        };
        // The request is marked handled but no new window is given, so popups never open.
        browser.NewWindowRequested += (_, args) => args.Handled = true;
        browser.DownloadStarting += (_, args) =>
        {
            args.Cancel = true;
            args.Handled = true;
        };
        browser.LaunchingExternalUriScheme += (_, args) => args.Cancel = true;
        browser.PermissionRequested += (_, args) =>
        {
            // Unknown or undefined permission kinds from the official origin are left to
            // WebView2's default handling. Every other permission request is denied.
            if ((args.PermissionKind == CoreWebView2PermissionKind.UnknownPermission
                    || !Enum.IsDefined(args.PermissionKind))
                && Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? origin)
                && IsOfficialOrigin(origin))
            {
                return;
            }

            args.State = CoreWebView2PermissionState.Deny;
        };
    }

    internal static bool IsAllowedNavigation(Uri entry, Uri target)
    {
        if (!IsSecure(target)) return false;
        if (target.Scheme == entry.Scheme
            && target.IdnHost == entry.IdnHost
            && target.Port == entry.Port)
        {
            return target.Fragment.Length == 0
                && (target == entry || target.AbsolutePath == CallbackPath
                    || target.AbsolutePath == "/demo/login.html"
                    && target.Query.StartsWith("?wechatDesktop=", StringComparison.Ordinal));
        }
        return IsOfficialOrigin(target)
            && target.AbsolutePath == "/connect/qrconnect"
            && (target.Fragment is "" or "#wechat_redirect");
    }

    /// <summary>
    /// Requires https on the default port, no user info, and exactly the host open.weixin.qq.com;
    /// subdomains do not match.
    /// </summary>
    private static bool IsOfficialOrigin(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && uri.IdnHost == "open.weixin.qq.com";

    /// <summary>
    /// Plain http is accepted only for loopback hosts. Any URI carrying user info is refused.
    /// </summary>
    private static bool IsSecure(Uri uri)
        => uri.UserInfo.Length == 0
            && (uri.Scheme == Uri.UriSchemeHttps
                || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    private void UpdateBrowserBounds()
    {
        CoreWebView2Controller? controller = _controller;
        if (controller is null)
        {
            return;
        }
        // ClientSize is in device-independent units, but the controller bounds are in physical
        // pixels, so both sizes are scaled and rounded up. At scaling 1.5, a 540 by 660 client
        // area becomes 810 by 990.
        controller.Bounds = new Rectangle(
            0, 0,
            (int)Math.Ceiling(ClientSize.Width * RenderScaling),
            (int)Math.Ceiling(ClientSize.Height * RenderScaling));
        // Tells WebView2 the parent window has moved on screen.
        controller.NotifyParentWindowPositionChanged();
    }

    private void Fail(string message, Exception? error = null)
    {
        // Keeps the first failure only, and ignores failures raised after the window has closed,
        // such as events fired during teardown.
        if (_closed || _failure is not null)
        {
            return;
        }
        _failure = new InvalidOperationException(message, error);
        // Posted, so the close runs after the current browser event handler returns. ShowAsync
        // then rethrows _failure.
        Dispatcher.UIThread.Post(CloseIfOpen);
    }

    private void CloseIfOpen()
    {
        // Escape, cancellation and a failure can each post a close, so closing twice is avoided
        // here.
        if (!_closed)
        {
            Close();
        }
    }
}
