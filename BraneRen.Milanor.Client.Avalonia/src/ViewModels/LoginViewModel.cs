/*
 * Runs a login screen whose choices depend on the service address. A plain-HTTP loopback address
 * enables password login, registration and WeChat login; any other address offers only a
 * browser-based Synetra login that is finished with an eight-digit code. Submitting, and starting
 * a WeChat or Synetra login, all bump a shared generation counter through ResetLoginAttempts, so
 * results from attempts that have been replaced are dropped. Each flow sets IsBusy while it waits
 * and, on success, passes the LoginResponse and a base URL to the onAuthenticated callback. WeChat
 * login runs an authorization window and a polling loop side by side, and whichever finishes first
 * wins.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Receives the base URL, the trimmed actor id, the password and the register flag. SubmitAsync
    /// turns a MilanorApiException, HttpRequestException or TaskCanceledException from it into a
    /// status message.
    /// </summary>
    private readonly Func<string, string, string, bool, Task<LoginResponse>> _authenticate;
    private readonly Func<LoginResponse, string, Task> _onAuthenticated;
    /// <summary>
    /// Creates a disposable client for each WeChat or Synetra request. The default client has
    /// automatic redirects turned off.
    /// </summary>
    private readonly Func<string, MilanorApiClient> _loginClientFactory;
    /// <summary>
    /// When this is null, WeChatLoginAsync reports that no authorization window can be shown and
    /// does not start a login.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task>? _showWeChatAuthorization;
    private readonly Action<Uri> _openSystemBrowser;
    private string _apiBaseUrl;
    private string _actorId;
    private string _password = string.Empty;
    private string _confirmPassword = string.Empty;
    private bool _isRegisterMode;
    private bool _isBusy;
    private string _statusText = string.Empty;
    private bool _statusIsError;
    /// <summary>
    /// ResetLoginAttempts increments this. A flow captures it before awaiting and ignores its
    /// result if the value has changed, for example when 4 was captured but an address change moved
    /// it to 5.
    /// </summary>
    private long _loginGeneration;
    /// <summary>
    /// Set while a Synetra login is waiting for its confirmation code. CompleteSynetraLoginAsync
    /// compares it by reference to tell whether the attempt was replaced or cancelled.
    /// </summary>
    private SynetraAttempt? _synetraAttempt;
    private string _synetraConfirmationCode = string.Empty;
    /// <summary>
    /// Set while a WeChat login is running. Cancelling it stops both the window and the polling,
    /// and handlers compare it by reference so that stale attempts stay quiet.
    /// </summary>
    private CancellationTokenSource? _weChatAttempt;

    public LoginViewModel(
        string apiBaseUrl,
        string actorId,
        Func<string, string, string, bool, Task<LoginResponse>> authenticate,
        Func<LoginResponse, string, Task> onAuthenticated,
        Func<string, MilanorApiClient>? weChatClientFactory = null,
        Func<Uri, CancellationToken, Task>? showWeChatAuthorization = null,
        Action<Uri>? openSystemBrowser = null)
    {
        _apiBaseUrl = apiBaseUrl;
        _actorId = actorId;
        _authenticate = authenticate ?? throw new ArgumentNullException(nameof(authenticate));
        _onAuthenticated = onAuthenticated ?? throw new ArgumentNullException(nameof(onAuthenticated));
        _loginClientFactory = weChatClientFactory ?? (static baseUrl =>
            new MilanorApiClient(baseUrl, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })));
        _showWeChatAuthorization = showWeChatAuthorization;
        _openSystemBrowser = openSystemBrowser ?? LaunchSystemBrowser;
        // Password submit and the mode toggle are available only for loopback HTTP addresses.
        // WeChat login also requires login mode, not register mode.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => !_isBusy && UseLocalDevelopmentLogin);
        ToggleModeCommand = new RelayCommand(ToggleMode, () => !_isBusy && UseLocalDevelopmentLogin);
        WeChatLoginCommand = new AsyncRelayCommand(
            WeChatLoginAsync,
            () => !_isBusy && UseLocalDevelopmentLogin && !IsRegisterMode);
        CancelWeChatLoginCommand = new RelayCommand(CancelWeChatLogin, () => IsWeChatLoginPending && !_isBusy);
        // The Synetra commands are available only for non-local addresses. Completing also
        // requires a well-formed eight-digit code.
        BeginSynetraLoginCommand = new AsyncRelayCommand(
            BeginSynetraLoginAsync,
            () => !IsBusy && !UseLocalDevelopmentLogin && !HasSynetraAttempt);
        CompleteSynetraLoginCommand = new AsyncRelayCommand(
            CompleteSynetraLoginAsync,
            () => !IsBusy && HasSynetraAttempt && IsDesktopConfirmationCode(SynetraConfirmationCode));
        CancelSynetraLoginCommand = new RelayCommand(CancelSynetraLogin, () => !IsBusy && HasSynetraAttempt);
    }

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-entering the same
            // address keeps the current attempts.
            if (!SetProperty(ref _apiBaseUrl, value))
            {
                return;
            }

            // These are captured before ResetLoginAttempts clears them, so the notice appears only
            // when an attempt was actually abandoned.
            var hadWeChatAttempt = IsWeChatLoginPending;
            var hadSynetraAttempt = HasSynetraAttempt;
            ResetLoginAttempts();
            OnPropertyChanged(nameof(UseLocalDevelopmentLogin));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Description));
            // These commands depend on UseLocalDevelopmentLogin. The Synetra commands were already
            // raised through SetSynetraAttempt during the reset.
            SubmitCommand.RaiseCanExecuteChanged();
            ToggleModeCommand.RaiseCanExecuteChanged();
            RaiseWeChatCommands();
            if (hadWeChatAttempt || hadSynetraAttempt)
            {
                ReportStatus("服务地址已更改，请重新发起登录。", error: false);
            }
        }
    }

    public string ActorId
    {
        get => _actorId;
        set => SetProperty(ref _actorId, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set => SetProperty(ref _confirmPassword, value);
    }

    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        private set
        {
            if (SetProperty(ref _isRegisterMode, value))
            {
                OnPropertyChanged(nameof(SubmitText));
                OnPropertyChanged(nameof(ToggleText));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Description));
                RaiseWeChatCommands();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            // HasStatusNotice depends on IsBusy, so the status message is hidden while a request
            // is in flight.
            OnPropertyChanged(nameof(SubmitText));
            OnPropertyChanged(nameof(HasStatusNotice));
            SubmitCommand.RaiseCanExecuteChanged();
            ToggleModeCommand.RaiseCanExecuteChanged();
            RaiseWeChatCommands();
            RaiseSynetraCommands();
        }
    }

    public bool UseLocalDevelopmentLogin => Uri.TryCreate(
        ApiBaseUrl?.Trim(),
        UriKind.Absolute,
        out var uri) && uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp;

    public string Title => UseLocalDevelopmentLogin && IsRegisterMode ? "创建账号" : "登录";

    public string Description => UseLocalDevelopmentLogin
        ? (IsRegisterMode ? "同一账号可用于桌面端、网页端和移动端。" : "登录状态保存在当前设备。")
        : "在浏览器完成沛泓账号验证后返回共工。";

    public string SubmitText => IsBusy
        ? (IsRegisterMode ? "正在注册…" : "正在登录…")
        : (IsRegisterMode ? "注册并进入" : "登录并继续");

    public string ToggleText => IsRegisterMode ? "已有账号？返回登录" : "还没有账号？去注册";

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (SetProperty(ref _statusText, value))
            {
                OnPropertyChanged(nameof(HasStatusNotice));
            }
        }
    }

    public bool HasStatusNotice => !IsBusy && !string.IsNullOrEmpty(StatusText);

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    public AsyncRelayCommand SubmitCommand { get; }

    /// <summary>
    /// This exposes the counter so code in the same assembly can check whether an attempt was
    /// superseded.
    /// </summary>
    internal long AttemptGeneration => _loginGeneration;

    public RelayCommand ToggleModeCommand { get; }

    public void ReportStatus(string text, bool error = true)
    {
        StatusText = text;
        StatusIsError = error;
    }

    /// <summary>
    /// Besides clearing the fields, this cancels any WeChat or Synetra attempt and bumps the
    /// generation.
    /// </summary>
    public void ResetForm()
    {
        ResetLoginAttempts();
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        StatusText = string.Empty;
        StatusIsError = false;
    }

    /// <summary>
    /// Resetting attempts first means a submit still in flight sees a changed generation and does
    /// not report its result.
    /// </summary>
    private void ToggleMode()
    {
        ResetLoginAttempts();
        IsRegisterMode = !IsRegisterMode;
        StatusText = string.Empty;
        StatusIsError = false;
    }

    private async Task SubmitAsync()
    {
        var normalizedActorId = ActorId.Trim();
        // Checks run in order: actor id, then password length, then password confirmation. The
        // first failure is reported and nothing is sent.
        if (!ActorPattern().IsMatch(normalizedActorId))
        {
            ReportStatus("账号需以字母或数字开头，3-32 位，可含连字符和下划线。");
            return;
        }

        // The length is counted in UTF-16 characters. For example, 7 fails and 8 through 128 pass.
        if (Password.Length < 8 || Password.Length > 128)
        {
            ReportStatus("密码长度需为 8-128 个字符。");
            return;
        }

        if (IsRegisterMode && Password != ConfirmPassword)
        {
            ReportStatus("两次输入的密码不一致。");
            return;
        }

        // The reset happens before the capture, so this submit holds a generation value of its
        // own.
        ResetLoginAttempts();
        var generation = _loginGeneration;
        IsBusy = true;
        try
        {
            var response = await _authenticate(ApiBaseUrl, normalizedActorId, Password, IsRegisterMode);
            // If the address changed, the mode was toggled or the form was reset during the await,
            // the response is discarded and onAuthenticated is not called.
            if (generation != _loginGeneration)
            {
                return;
            }
            // This clears the password before handing off. It also bumps the generation, but the
            // check above has already passed.
            ResetForm();
            await _onAuthenticated(response, ApiBaseUrl);
        }
        catch (MilanorApiException exception)
        {
            if (generation == _loginGeneration)
            {
                ReportStatus(exception.Message);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            if (generation == _loginGeneration)
            {
                ReportStatus("无法连接共工服务，请检查网络或服务地址。");
            }
        }
        finally
        {
            // IsBusy is cleared even for stale or failed attempts, which re-enables the commands.
            IsBusy = false;
        }
    }

    private void ResetLoginAttempts()
    {
        _loginGeneration++;
        CancelWeChatAttempt();
        SetSynetraAttempt(null);
    }

    private void RaiseWeChatCommands()
    {
        WeChatLoginCommand.RaiseCanExecuteChanged();
        CancelWeChatLoginCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The first character must be a letter or digit, followed by 2 to 31 letters, digits,
    /// underscores or hyphens, for 3 to 32 characters in total. For example, "a_b" passes and "_ab"
    /// fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_-]{2,31}$")]
    private static partial Regex ActorPattern();

    public AsyncRelayCommand BeginSynetraLoginCommand { get; }

    public AsyncRelayCommand CompleteSynetraLoginCommand { get; }

    public RelayCommand CancelSynetraLoginCommand { get; }

    public bool HasSynetraAttempt => _synetraAttempt is not null;

    public string SynetraConfirmationCode
    {
        get => _synetraConfirmationCode;
        set
        {
            if (SetProperty(ref _synetraConfirmationCode, value))
            {
                // Completion becomes possible as soon as the typed code has the right shape.
                CompleteSynetraLoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Sends only a hash challenge to the server, keeps the random verifier locally, opens the
    /// browser at the returned authorization path and then waits for the user's code.
    /// </summary>
    private async Task BeginSynetraLoginAsync()
    {
        var baseUrl = MilanorApiClient.NormalizeBaseUrl(ApiBaseUrl);
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var serviceUri)
            || serviceUri.Scheme != Uri.UriSchemeHttps
            || serviceUri.UserInfo.Length != 0
            || serviceUri.Query.Length != 0
            || serviceUri.Fragment.Length != 0
            || serviceUri.AbsolutePath != "/")
        {
            ReportStatus("沛泓账号登录需要共工的 HTTPS 服务地址。", error: true);
            return;
        }

        ResetLoginAttempts();
        var generation = _loginGeneration;
        // 32 random bytes give a 64-character lowercase hex verifier. The challenge is the SHA-256
        // of that hex text's ASCII bytes, also as 64 lowercase hex characters.
        var verifierBytes = RandomNumberGenerator.GetBytes(32);
        var verifier = Convert.ToHexStringLower(verifierBytes);
        var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        IsBusy = true;
        try
        {
            using var client = _loginClientFactory(baseUrl);
            // The request cannot be cancelled, so staleness is detected only by the generation
            // check that follows.
            var session = await client.BeginSynetraDesktopLoginAsync(challenge, CancellationToken.None);
            if (generation != _loginGeneration)
            {
                return;
            }

            var attemptId = session.AttemptId;
            // The attempt id must be 64 lowercase hex characters, the authorization URL must be
            // exactly the expected path for that id, and the expiry must still be in the future.
            if (attemptId is null || attemptId.Length != 64
                || attemptId.AsSpan().IndexOfAnyExcept("0123456789abcdef") >= 0
                || session.AuthorizationUrl != "/api/milanor/auth/synetra/desktop/authorize?attempt=" + attemptId
                || session.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                ReportStatus("共工服务返回的登录请求无效，请重新发起。");
                return;
            }

            // The browser is opened before the attempt is stored. If opening it throws, no attempt
            // is kept and the browser-error message is shown.
            _openSystemBrowser(new Uri(serviceUri, session.AuthorizationUrl));
            SetSynetraAttempt(new SynetraAttempt(baseUrl, attemptId, verifier, session.ExpiresAt));
            ReportStatus("完成浏览器验证后，将页面上的确认码输入共工。", error: false);
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException
            or OperationCanceledException or JsonException)
        {
            if (generation == _loginGeneration)
            {
                ReportSynetraFailure(exception);
            }
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
            or PlatformNotSupportedException)
        {
            if (generation == _loginGeneration)
            {
                ReportStatus("无法打开系统浏览器，请检查默认浏览器设置并重试。", error: true);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CompleteSynetraLoginAsync()
    {
        // A snapshot is taken so the reference checks below can detect cancellation or replacement
        // during the await.
        var attempt = _synetraAttempt;
        if (attempt is null || !IsDesktopConfirmationCode(SynetraConfirmationCode))
        {
            return;
        }
        // An expiry reached locally drops the attempt without calling the server.
        if (attempt.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            SetSynetraAttempt(null);
            ReportStatus("沛泓登录已过期，请重新发起。");
            return;
        }

        IsBusy = true;
        try
        {
            using var client = _loginClientFactory(attempt.BaseUrl);
            var response = await client.RedeemSynetraDesktopLoginAsync(
                new SynetraDesktopRedeemRequest(attempt.AttemptId, attempt.Verifier, SynetraConfirmationCode.Trim()),
                CancellationToken.None);
            // If the attempt was cancelled or replaced while awaiting, the response is discarded.
            if (!ReferenceEquals(_synetraAttempt, attempt))
            {
                return;
            }
            // The attempt is cleared before the hand-off, so the Synetra commands revert to their
            // begin state.
            SetSynetraAttempt(null);
            await _onAuthenticated(response, attempt.BaseUrl);
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException
            or OperationCanceledException or JsonException)
        {
            if (ReferenceEquals(_synetraAttempt, attempt))
            {
                // Only the code is cleared. The attempt stays, so the user can enter a new code.
                SynetraConfirmationCode = string.Empty;
                ReportSynetraFailure(exception);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The 404/405 arm must come before the general MilanorApiException arm, because the first
    /// matching arm wins.
    /// </summary>
    private void ReportSynetraFailure(Exception error)
    {
        var message = error switch
        {
            MilanorApiException { StatusCode: 404 or 405 } => "共工服务尚未提供沛泓桌面登录，请检查服务版本。",
            MilanorApiException api => api.Message,
            JsonException => "共工服务返回的登录结果无法读取，请重新发起。",
            _ => "无法连接共工服务，请检查网络后重试。",
        };
        ReportStatus(message, error: true);
    }

    private void CancelSynetraLogin()
    {
        SetSynetraAttempt(null);
        ReportStatus("已取消登录，可重新发起。", error: false);
    }

    private void SetSynetraAttempt(SynetraAttempt? attempt)
    {
        _synetraAttempt = attempt;
        // Every change of attempt, including a cancellation, discards any typed code.
        SynetraConfirmationCode = string.Empty;
        OnPropertyChanged(nameof(HasSynetraAttempt));
        RaiseSynetraCommands();
    }

    private void RaiseSynetraCommands()
    {
        BeginSynetraLoginCommand.RaiseCanExecuteChanged();
        CompleteSynetraLoginCommand.RaiseCanExecuteChanged();
        CancelSynetraLoginCommand.RaiseCanExecuteChanged();
    }

    private sealed record SynetraAttempt(
        string BaseUrl,
        string AttemptId,
        string Verifier,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// After trimming, the value must be exactly 8 ASCII digits. For example, " 12345678 " passes
    /// and "1234567a" fails.
    /// </summary>
    private static bool IsDesktopConfirmationCode(string value)
    {
        var candidate = value.Trim().AsSpan();
        return candidate.Length == 8 && candidate.IndexOfAnyExcept("0123456789") < 0;
    }

    private static void LaunchSystemBrowser(Uri uri)
    {
        // Shell execution lets the operating system open the URL with its default handler. The
        // returned process handle is disposed at once.
        var startInfo = new ProcessStartInfo(uri.AbsoluteUri)
        {
            UseShellExecute = true,
        };
        Process.Start(startInfo)?.Dispose();
    }

    public AsyncRelayCommand WeChatLoginCommand { get; }

    public RelayCommand CancelWeChatLoginCommand { get; }

    public bool IsWeChatLoginPending => _weChatAttempt is not null;

    private async Task WeChatLoginAsync()
    {
        if (_showWeChatAuthorization is null)
        {
            ReportStatus("当前桌面环境无法显示微信授权窗口。");
            return;
        }

        var baseUrl = MilanorApiClient.NormalizeBaseUrl(ApiBaseUrl);
        // This accepts https on any host, or http only on a loopback host. Unlike Synetra, the
        // path is not restricted.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var serviceUri)
            || (serviceUri.Scheme != Uri.UriSchemeHttps
                && (serviceUri.Scheme != Uri.UriSchemeHttp || !serviceUri.IsLoopback))
            || serviceUri.UserInfo.Length != 0
            || serviceUri.Query.Length != 0
            || serviceUri.Fragment.Length != 0)
        {
            ReportStatus("微信登录需要 HTTPS 服务地址。本机开发服务可使用 HTTP。");
            return;
        }

        ResetLoginAttempts();
        // The source is disposed when the method exits, after the finally below has cleared the
        // field.
        using var attempt = new CancellationTokenSource();
        try
        {
            // This is set inside the try so that the finally clears it on every exit path.
            SetWeChatAttempt(attempt);
            ReportStatus("正在准备微信登录……", error: false);

            try
            {
                using var client = _loginClientFactory(baseUrl);
                var session = await client.BeginDesktopWeChatLoginAsync(attempt.Token);
                if (attempt.IsCancellationRequested)
                {
                    return;
                }

                // The wait comes from the server's expiry. If it is already in the past, nothing
                // is shown.
                var authorizationWait = session.ExpiresAt - DateTimeOffset.UtcNow;
                if (authorizationWait <= TimeSpan.Zero)
                {
                    ReportStatus("微信登录已过期，请重新发起。", error: true);
                    return;
                }

                var authorizationUri = GetWeChatAuthorizationUri(serviceUri, session);
                if (string.IsNullOrWhiteSpace(session.PollToken) || authorizationUri is null)
                {
                    ReportStatus("共工服务返回的微信授权信息无效，请重试。", error: true);
                    return;
                }

                var desktopLifetime = TimeSpan.FromMinutes(10);
                // The attempt is cut off at whichever is shorter, the server's remaining time or
                // 10 minutes. For example, 15 minutes left gives 10, and 4 minutes left gives 4.
                attempt.CancelAfter(authorizationWait < desktopLifetime ? authorizationWait : desktopLifetime);
                ReportStatus("请在微信授权窗口确认登录或扫码。", error: false);

                var status = await CompleteInAuthorizationWindowAsync(
                    _showWeChatAuthorization,
                    authorizationUri,
                    client,
                    session,
                    attempt.Token);
                // If the timer fired, this throws OperationCanceledException, which the handler
                // below reports as expired.
                attempt.Token.ThrowIfCancellationRequested();
                // A null status means the window closed before polling produced a result.
                if (status is null)
                {
                    ReportStatus("已关闭微信授权窗口，可以重新发起。", error: false);
                    return;
                }

                // Only an approved status that also carries a Login proceeds to the callback.
                if (status is { Status: "approved", Login: { } response })
                {
                    IsBusy = true;
                    try
                    {
                        await _onAuthenticated(response, baseUrl);
                        return;
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }

                // Denied, expired and any other final status each map to their own message.
                var failureMessage = status.Status switch
                {
                    "denied" => "微信授权未完成，请重新发起登录。",
                    "expired" => "微信登录已过期，请重新发起。",
                    _ => "微信授权已失效，请重新发起。",
                };
                ReportStatus(failureMessage, error: true);
            }
            catch (MilanorApiException exception) when (ReferenceEquals(_weChatAttempt, attempt))
            {
                var message = exception.StatusCode switch
                {
                    404 or 405 => "当前服务版本缺少微信登录接口。请更新所连接的共工服务。",
                    503 => "当前共工服务尚未启用微信登录，可使用密码登录。",
                    429 => "微信登录请求过于频繁，请稍后再试。",
                    _ => exception.Message,
                };
                ReportStatus(message, error: true);
            }
            catch (HttpRequestException) when (ReferenceEquals(_weChatAttempt, attempt))
            {
                ReportStatus("无法连接共工服务，请检查网络和服务地址后重试。", error: true);
            }
            catch (JsonException) when (ReferenceEquals(_weChatAttempt, attempt))
            {
                ReportStatus("共工服务返回的微信授权信息无效，请重试。", error: true);
            }
            catch (AuthorizationWindowException)
            {
                // If the attempt was cancelled or replaced, a window failure is not reported.
                if (ReferenceEquals(_weChatAttempt, attempt) && !attempt.IsCancellationRequested)
                {
                    ReportStatus("无法加载微信授权窗口，请检查网络或 Microsoft Edge WebView2 运行时后重试。", error: true);
                }
            }
            catch (OperationCanceledException)
            {
                // CancelWeChatAttempt clears the field before cancelling, so a user cancellation
                // fails this check. A cancelled token that passes it means the expiry timer fired;
                // otherwise the cancellation came from the request itself and is reported as a
                // timeout.
                if (ReferenceEquals(_weChatAttempt, attempt))
                {
                    ReportStatus(
                        attempt.IsCancellationRequested ? "微信登录已过期，请重新发起。" : "连接共工服务超时，请重试。",
                        error: true);
                }
            }
        }
        finally
        {
            // This is cleared only if no newer attempt has replaced it.
            if (ReferenceEquals(_weChatAttempt, attempt))
            {
                SetWeChatAttempt(null);
            }
        }
    }

    /// <summary>
    /// Returns the poll result if polling finishes first, or null if the window closes first. A
    /// fault in the winning task is rethrown to the caller.
    /// </summary>
    private static async Task<WeChatLoginStatusResponse?> CompleteInAuthorizationWindowAsync(
        Func<Uri, CancellationToken, Task> showAuthorization,
        Uri authorizationUri,
        MilanorApiClient client,
        WeChatLoginSessionResponse session,
        CancellationToken ct)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var dialog = ShowAuthorizationWindowAsync(showAuthorization, authorizationUri, lifetime.Token);
        // WaitAsync ends the poll task as soon as the linked token is cancelled.
        var poll = WaitForWeChatLoginAsync(client, session, lifetime.Token).WaitAsync(lifetime.Token);
        try
        {
            if (ReferenceEquals(await Task.WhenAny(dialog, poll), poll))
            {
                return await poll;
            }

            await dialog;
            return null;
        }
        finally
        {
            // Cancelling stops the losing task, and waiting for both tasks, with their exceptions
            // suppressed, keeps either from outliving the linked source.
            lifetime.Cancel();
            await Task.WhenAll(dialog, poll).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private static async Task ShowAuthorizationWindowAsync(
        Func<Uri, CancellationToken, Task> showAuthorization,
        Uri authorizationUri,
        CancellationToken ct)
    {
        try
        {
            await showAuthorization(authorizationUri, ct);
        }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException)
        {
            throw new AuthorizationWindowException(exception);
        }
    }

    private static async Task<WeChatLoginStatusResponse> WaitForWeChatLoginAsync(
        MilanorApiClient client,
        WeChatLoginSessionResponse session,
        CancellationToken cancellationToken)
    {
        // The interval is clamped to 3 to 600 seconds, so 1 becomes 3. Each slow_down adds 2
        // seconds for good, for example 5, then 7, then 9.
        var pollDelay = TimeSpan.FromSeconds(Math.Clamp(session.PollIntervalSeconds, 3, 600));
        while (true)
        {
            var status = await client.PollWeChatLoginAsync(session.PollToken, cancellationToken);
            // Any status other than authorization_pending or slow_down ends the loop, including
            // unknown ones.
            if (status.Status is not ("authorization_pending" or "slow_down"))
            {
                return status;
            }
            if (status.Status == "slow_down")
            {
                pollDelay += TimeSpan.FromSeconds(2);
            }
            await Task.Delay(pollDelay, cancellationToken);
        }
    }

    private static Uri? GetWeChatAuthorizationUri(Uri serviceUri, WeChatLoginSessionResponse session)
    {
        var attemptId = session.AttemptId;
        // The id must be 'd' followed by 64 lowercase hex characters, 65 characters in total.
        if (attemptId is null || attemptId.Length != 65 || attemptId[0] != 'd'
            || attemptId.AsSpan(1).IndexOfAnyExcept("0123456789abcdef") >= 0)
        {
            return null;
        }

        var expectedEndpoint = "/api/milanor/auth/wechat/authorize?state=" + attemptId;
        if (!string.Equals(session.AuthorizationUrl, expectedEndpoint, StringComparison.Ordinal))
        {
            return null;
        }

        // The endpoint starts with "/", so it replaces any path the service address had and keeps
        // its scheme, host and port.
        return new Uri(serviceUri, expectedEndpoint);
    }

    private void CancelWeChatLogin()
    {
        CancelWeChatAttempt();
        ReportStatus("已取消微信登录，可以重新发起。", error: false);
    }

    private void CancelWeChatAttempt()
    {
        // The field is cleared before cancelling, so the running handler's reference checks fail
        // and it reports nothing. Disposal is left to that handler's using.
        var attempt = _weChatAttempt;
        if (attempt is null)
        {
            return;
        }

        SetWeChatAttempt(null);
        attempt.Cancel();
    }

    private void SetWeChatAttempt(CancellationTokenSource? attempt)
    {
        _weChatAttempt = attempt;
        OnPropertyChanged(nameof(IsWeChatLoginPending));
        // Only the cancel command is re-raised here. The start command follows IsBusy, the mode
        // and the address.
        CancelWeChatLoginCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Wraps an InvalidOperationException or PlatformNotSupportedException thrown while showing the
    /// authorization window and keeps it as the inner exception.
    /// </summary>
    private sealed class AuthorizationWindowException : Exception
    {
        public AuthorizationWindowException(Exception cause)
            : base("WeChat authorization window could not be shown.", cause)
        {
        }
    }
}
