/*
 * Runs the desktop shell: it restores or accepts a login, builds one MilanorApiClient per session,
 * starts a local agent host with its MCP server, creates the business page view models and
 * switches CurrentPage between them. Both a fresh login (CompleteLoginAsync) and a restored one
 * (RestoreSessionAsync) end in StartSessionAsync, which sets up the desktop host first and only
 * then the pages. Logout, SessionExpired and Dispose tear everything down through DisposePages.
 * Async work captures the current client, _generation and _navigationGeneration before awaiting,
 * and after resuming it drops its result if any of them changed, so a stale login, probe or
 * navigation cannot overwrite newer state.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.DaemonAdapter;
using BraneRen.Milanor.Mcp;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class ShellViewModel : ObservableObject, IMilanorNavigator, IDisposable
{
    /// <summary>
    /// Persists the session (base URL, actor, token, expiry) and supplies the data directory that
    /// the per-session folders live under.
    /// </summary>
    private readonly DesktopSessionStore _store;
    /// <summary>
    /// Builds a client for a base URL. When the constructor gets no factory it creates a plain
    /// MilanorApiClient, but Login receives the caller's argument as given, which may be null.
    /// </summary>
    private readonly Func<string, MilanorApiClient> _clientFactory;

    /// <summary>
    /// Client of the active or starting session. Async methods compare it by reference after each
    /// await to detect that a logout or a new login replaced it.
    /// </summary>
    private MilanorApiClient? _client;
    private AssistantViewModel? _assistant;
    private TaskCenterViewModel? _taskCenter;
    private ProfileViewModel? _profile;
    private SettingsViewModel? _settings;
    private WalletViewModel? _wallet;
    private NotificationsViewModel? _notifications;
    private TaskDetailViewModel? _detail;
    private OperationsViewModel? _operations;
    private LocalRuntimeViewModel? _localRuntime;
    private McpSettingsViewModel? _mcpSettings;
    /// <summary>
    /// These four are assigned only after InitializeDesktopHostAsync has built and activated all of
    /// them, and DisposeAdditionalPages revokes and releases them.
    /// </summary>
    private DesktopLocalHost? _localHost;
    private McpLocalServer? _mcpServer;
    private IDisposable? _branerenPairing;
    private LocalDesktopAssistant? _localAssistant;
    private ClaimantDelegationSession? _claimantDelegation;
    private object? _currentPage;
    /// <summary>
    /// Session epoch. It is seeded from the clock and incremented on every host activation and
    /// every teardown, so closures that captured an older value ignore their results.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Bumped by every SetPage call, even a repeat of the current page, so OpenOperationsAsync can
    /// tell that the user navigated while its probe was in flight.
    /// </summary>
    private long _navigationGeneration;
    private bool _isAuthenticated;
    private bool _canOperate;
    /// <summary>
    /// Set when the last applied probe failed rather than being denied, which keeps the operations
    /// entry visible as a retry.
    /// </summary>
    private bool _operationsAccessFailed;
    private string _apiBaseUrl = DesktopSessionStore.DefaultApiBaseUrl;
    private string _actorLabel = string.Empty;
    private string _localRuntimeWarning = string.Empty;
    private bool _disposed;
    /// <summary>
    /// Owned by the running RestoreSessionAsync. CancelSessionRestore clears and cancels it so that
    /// a later login or logout wins.
    /// </summary>
    private CancellationTokenSource? _restoreCancellation;
    /// <summary>
    /// Token source of the newest capability probe. A new probe or a teardown cancels it.
    /// </summary>
    private CancellationTokenSource? _operationsAccessCancellation;
    /// <summary>
    /// Monotonic probe counter. A probe, or an operations page check, applies its result only while
    /// the number it claimed is still the latest.
    /// </summary>
    private long _operationsAccessRequest;
    /// <summary>
    /// Kept in a field so DisposeAdditionalPages can unsubscribe the exact delegate from the
    /// operations page.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _operationsStateHandler;

    /// <summary>
    /// Outcome of one operations access probe. Failed covers transport errors, timeouts,
    /// cancellations and a response for a different actor.
    /// </summary>
    private enum OperationsAccessProbe
    {
        Granted,
        Denied,
        Failed
    }

    /// <summary>
    /// Loads the saved session, normalizes its base URL for the login form and wires the navigation
    /// commands. If the stored session has an actor, a token and an expiry, restoration starts; the
    /// login form stays visible until it succeeds.
    /// </summary>
    public ShellViewModel(
        DesktopSessionStore store,
        Func<string, MilanorApiClient>? clientFactory = null,
        Func<Uri, CancellationToken, Task>? showWeChatAuthorization = null)
    {
        // Starting from clock milliseconds rather than zero gives each run a different first
        // generation; the value later reaches LocalSessionIdentity.
        _generation = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clientFactory = clientFactory ?? (baseUrl => new MilanorApiClient(
            baseUrl));
        var session = _store.Load();
        _apiBaseUrl = MilanorApiClient.NormalizeBaseUrl(session.ApiBaseUrl);
        Login = new LoginViewModel(
            _apiBaseUrl,
            session.ActorId ?? string.Empty,
            AuthenticateAsync,
            CompleteLoginAsync,
            clientFactory,
            showWeChatAuthorization);

        ShowAssistantCommand = new RelayCommand(OpenAssistant);
        ShowTaskCenterCommand = new RelayCommand(OpenTaskCenter);
        ShowProfileCommand = new RelayCommand(OpenProfile);
        ShowSettingsCommand = new RelayCommand(OpenSettings);

        // Wrapped in a lambda because Logout takes an optional message; this command logs out
        // without one.
        LogoutCommand = new RelayCommand(() => Logout());

        InitializeAdditionalNavigation();
        // The store hands back a token only where it can decrypt one (DPAPI on Windows). A saved
        // session is checked against the server before the main window opens.
        if (!string.IsNullOrWhiteSpace(session.ActorId) &&
            !string.IsNullOrWhiteSpace(session.AccessToken) &&
            session.ExpiresAt is { } expiresAt)
        {
            // Not awaited: the constructor returns at once, and RestoreSessionAsync reports its
            // own outcome to the login form.
            _ = RestoreSessionAsync(session.ActorId, session.AccessToken, expiresAt);
        }
    }

    public LoginViewModel Login { get; }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            // IsLoginVisible is derived from this flag, so its change is raised only when the
            // value actually flips.
            if (SetProperty(ref _isAuthenticated, value))
            {
                OnPropertyChanged(nameof(IsLoginVisible));
            }
        }
    }

    public bool IsLoginVisible => !IsAuthenticated;

    public object? CurrentPage
    {
        get => _currentPage;
        private set
        {
            // A real page change re-raises the four Is...Active flags the navigation bar binds to.
            // SetPage is the normal way in; Logout sets null directly.
            if (SetProperty(ref _currentPage, value))
            {
                RaiseNavigationChanged();
            }
        }
    }

    public string ActorLabel { get => _actorLabel; private set => SetProperty(ref _actorLabel, value); }

    public string ApiBaseUrl => _apiBaseUrl;

    public bool IsAssistantActive => CurrentPage is AssistantViewModel;

    /// <summary>
    /// The task detail page counts as part of the Tasks section.
    /// </summary>
    public bool IsTasksActive => CurrentPage is TaskCenterViewModel or TaskDetailViewModel;

    public bool IsProfileActive => CurrentPage is ProfileViewModel;

    public bool IsSettingsActive => CurrentPage is SettingsViewModel;

    public RelayCommand ShowAssistantCommand { get; }

    public RelayCommand ShowTaskCenterCommand { get; }

    public RelayCommand ShowProfileCommand { get; }

    public RelayCommand ShowSettingsCommand { get; }

    public RelayCommand LogoutCommand { get; }

    /// <summary>
    /// Turns an authenticated _client into a running session. It checks the expiry, creates the
    /// claimant delegation session, starts the local desktop host, then builds the main pages,
    /// marks the shell authenticated and opens the assistant. A session_expired error from the host
    /// logs out, and after each await the captured client is compared with _client so a logout or
    /// newer login during startup ends this run.
    /// </summary>
    private async Task StartSessionAsync()
    {
        if (_client is null || string.IsNullOrWhiteSpace(_client.ActorId))
        {
            return;
        }

        // Expired sessions must be cleared without waiting for the API round-trip.
        var client = _client;
        // A missing expiry counts as expired: both a null ExpiresAt and one a second in the past
        // lead to Logout.
        if (client.ExpiresAt is not { } expiresAt || expiresAt <= DateTimeOffset.UtcNow)
        {
            Logout("登录状态已失效，请重新登录。");
            return;
        }

        var actorId = client.ActorId;
        _claimantDelegation = new ClaimantDelegationSession(
            _store.DataDirectory, _apiBaseUrl, actorId);
        Login.ResetForm();
        ActorLabel = "已登录：" + Display.Actor(actorId);
        try
        {
            await InitializeDesktopHostAsync();
        }
        catch (LocalAccessException error) when (error.Code == "session_expired")
        {
            // Only the still-current session is logged out; a newer login must not be torn down by
            // an older start.
            if (!_disposed && ReferenceEquals(_client, client))
            {
                Logout("登录状态已失效，请重新登录。");
            }
            return;
        }

        // The host may have been set up for a session that has since ended; in that case no pages
        // are built.
        if (_disposed || !ReferenceEquals(_client, client))
        {
            return;
        }

        // _mcpSettings comes from InitializeDesktopHostAsync and is still null when the local host
        // failed with a local-state error or was abandoned.
        _assistant = new AssistantViewModel(
            _client,
            actorId,
            this,
            _localAssistant);
        _taskCenter = new TaskCenterViewModel(
            _client,
            actorId,
            this,
            _localAssistant);
        _profile = new ProfileViewModel(_client, actorId, this);
        // SaveServiceAddressAsync logs out after saving, so changing the address from this page
        // always ends the session.
        _settings = new SettingsViewModel(
            _client,
            _apiBaseUrl,
            actorId,
            SaveServiceAddressAsync,
            () => Logout(),
            this,
            _mcpSettings);
        // Runs after _profile exists because it subscribes to ProfileNameChanged only when the
        // profile page is present.
        InitializeBusinessPages();
        IsAuthenticated = true;
        SetPage(_assistant);
        // By now SetPage has already called Activate on the assistant; its data is loaded after it
        // is shown.
        await _assistant.InitializeAsync();
    }

    /// <summary>
    /// Creates the per-session local runtime: a draft store for the local assistant, a
    /// DesktopLocalHost over a workspace and a runtime folder, an MCP server, its settings page, a
    /// runtime page and, on Windows, pairing. Components are held in locals and copied into fields
    /// only at the end; the finally block releases anything that did not reach the fields because
    /// of a failure, a disposal or a session switch. IO, access and JSON failures become
    /// LocalRuntimeWarning and the session continues without local features, while other exceptions
    /// propagate to StartSessionAsync.
    /// </summary>
    private async Task InitializeDesktopHostAsync()
    {
        var client = _client;
        var actorId = client?.ActorId;
        if (client is null || actorId is null)
        {
            return;
        }

        // The folder name is the SHA-256 hex of base URL, a bar and the actor id, so each server
        // and actor pair gets its own stable 64-character directory under desktop.
        var sessionRoot = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(client.BaseUrl + "|" + actorId));
        var root = Path.Combine(
            _store.DataDirectory,
            "desktop",
            Convert.ToHexString(sessionRoot));
        _localAssistant = new LocalDesktopAssistant(client, Path.Combine(root, "drafts"));
        var workspace = Path.Combine(root, "workspace");
        // Every session activation creates a new generation.
        _generation++;
        // Precondition: ExpiresAt has a value. StartSessionAsync has already logged out when it
        // was missing.
        var localSession = new LocalSessionIdentity(
            actorId,
            client.BaseUrl,
            _generation,
            client.ExpiresAt!.Value);
        DesktopLocalHost? host = null;
        McpLocalServer? server = null;
        McpSettingsViewModel? settings = null;
        // Records that host.InitializeAsync completed; the finally block disposes the host only in
        // that case.
        var initialized = false;
        try
        {
            host = new DesktopLocalHost(
                new LocalCapabilityGateway(
                    new MilanorBusinessActions(client, workspace), workspace),
                new MilanorInferenceGateway(client),
                Path.Combine(root, "runtime"));
            await host.InitializeAsync();
            initialized = true;
            // Each await is followed by this check. Returning leaves the locals out of the fields,
            // so the finally block tears them down.
            if (_disposed || !ReferenceEquals(_client, client))
            {
                return;
            }
            await host.ActivateSessionAsync(localSession);
            if (_disposed || !ReferenceEquals(_client, client))
            {
                return;
            }
            server = new McpLocalServer(host);
            settings = new McpSettingsViewModel(host, server, client, root);
            await settings.InitializeAsync();
            if (_disposed || !ReferenceEquals(_client, client))
            {
                return;
            }
            // The callback used by the runtime page opens Settings and jumps straight to its MCP
            // section.
            var runtime = new LocalRuntimeViewModel(host, client, workspace, () =>
            {
                OpenSettings();
                _settings?.ShowMcpSectionCommand.Execute(null);
            });
            if (OperatingSystem.IsWindows())
            {
                _branerenPairing = new BraneRenPairingHost(
                    host, server, settings, localSession, root);
                // The handler runs on the UI thread and first checks that this runtime page is
                // still the session's _localRuntime, because the event can fire after the session
                // ended.
                host.PairedDeliveryAwaitingApproval += operationId =>
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        if (_disposed || !ReferenceEquals(_localRuntime, runtime))
                        {
                            return;
                        }
                        SetPage(runtime);
                        await runtime.ShowApprovalAsync(operationId);
                        // Re-checked after the await: if the shell was disposed or the user
                        // navigated away, the window is left as it is.
                        if (_disposed || !ReferenceEquals(CurrentPage, runtime))
                        {
                            return;
                        }

                        // Pairing is background work. If the approval becomes
                        // visible, surface the main window as well;
                        // otherwise the approval would remain stranded off-screen.
                        if (global::Avalonia.Application.Current?.ApplicationLifetime is
                            global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime &&
                            lifetime.MainWindow is { } window)
                        {
                            if (window.WindowState == global::Avalonia.Controls.WindowState.Minimized)
                            {
                                window.WindowState = global::Avalonia.Controls.WindowState.Normal;
                            }
                            window.Activate();
                        }
                    });
            }
            // Publishing the components here is what tells the finally block to keep them.
            _localRuntime = runtime;
            _localHost = host;
            _mcpServer = server;
            _mcpSettings = settings;
            // HasLocalRuntime is derived from _localRuntime and needs an explicit notification.
            OnPropertyChanged(nameof(HasLocalRuntime));
        }
        catch (Exception error) when (IsLocalStateFailure(error))
        {
            if (!_disposed && ReferenceEquals(_client, client))
            {
                LocalRuntimeWarning = "本地 Agent 和 MCP 暂无法启动。请检查本地数据目录，或重启应用后再试。任务和钱包仍可使用。";
            }
        }
        finally
        {
            // A mismatch means this run's host was never published (failure, early return or
            // null), so its settings, server and host are released here. A host whose
            // InitializeAsync did not finish is not disposed.
            if (!ReferenceEquals(_localHost, host))
            {
                settings?.Dispose();
                await StopLocalMcpAsync(server);
                if (host is not null && initialized)
                {
                    try
                    {
                        await host.DisposeAsync();
                    }
                    catch (Exception error) when (IsLocalStateFailure(error))
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// The failures treated as local disk or state problems, which degrade to a warning instead of
    /// ending the session.
    /// </summary>
    private static bool IsLocalStateFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException;

    /// <summary>
    /// Swallows every exception from server disposal so that teardown continues to the host; a null
    /// server is a no-op.
    /// </summary>
    private static async Task StopLocalMcpAsync(McpLocalServer? server)
    {
        if (server is null)
        {
            return;
        }
        try
        {
            await server.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the wallet, notifications and operations pages for the current client and subscribes
    /// to their changes, then starts the first capability probe and the notification load without
    /// awaiting them.
    /// </summary>
    private void InitializeBusinessPages()
    {
        var client = _client;
        if (client is null)
        {
            return;
        }

        _wallet = new WalletViewModel(client, this, _store.DataDirectory);
        _notifications = new NotificationsViewModel(client, this);
        _operations = new OperationsViewModel(client, this);
        // Bind operator affordances to the actual API probe.
        var operations = _operations;
        // Captured together with the client and page so the handler ignores events from pages of
        // an earlier session.
        var generation = _generation;
        // Request number claimed when the operations page starts its own check. If page check
        // takes 5 and a later RefreshCapabilitiesAsync takes 6, the page's Allowed result no
        // longer matches and is ignored.
        long pageRequest = 0;
        _operationsStateHandler = (_, args) =>
        {
            if (args.PropertyName != nameof(OperationsViewModel.PageState) ||
                _disposed || generation != _generation ||
                !ReferenceEquals(_client, client) ||
                !ReferenceEquals(_operations, operations))
            {
                return;
            }
            if (operations.PageState == OperationsPageState.Checking)
            {
                // A new manual attempt supersedes the older probe even if an
                // older request is still in flight.
                pageRequest = ++_operationsAccessRequest;
                // Cancels the shell's own probe; its result would be dropped anyway because the
                // request number has moved on.
                _operationsAccessCancellation?.Cancel();
                return;
            }
            if (pageRequest != _operationsAccessRequest)
            {
                return;
            }
            switch (operations.PageState)
            {
                case OperationsPageState.Allowed:
                    ApplyOperationsAccess(granted: true, failed: false);
                    break;
                case OperationsPageState.Denied:
                    ApplyOperationsAccess(granted: false, failed: false);
                    break;
                case OperationsPageState.Error:
                    ApplyOperationsAccess(granted: false, failed: true);
                    break;
            }
        };
        operations.PropertyChanged += _operationsStateHandler;
        // Relays the unread count so the navigation label, for example the messages label with 3
        // in brackets, updates with it.
        _notifications.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(NotificationsViewModel.UnreadCount))
            {
                OnPropertyChanged(nameof(UnreadCount));
                OnPropertyChanged(nameof(MessageLabel));
            }
        };
        if (_profile is not null)
        {
            // A renamed profile updates the shell's actor label immediately.
            _profile.ProfileNameChanged += (_, name) => ActorLabel = "已登录：" + name;
        }
        _ = RefreshCapabilitiesAsync();
        _ = _notifications.LoadAsync();
    }

    /// <summary>
    /// Asks the server whether the actor may use operations, with a 10-second timeout, cancelling
    /// any earlier probe. The outcome is applied and returned only if no newer probe, teardown,
    /// client switch, actor change or base URL change happened meanwhile; otherwise, or without a
    /// session, it returns null. OpenOperationsAsync relies on that null to decide whether to open
    /// the page.
    /// </summary>
    private async Task<OperationsAccessProbe?> RefreshCapabilitiesAsync()
    {
        if (_disposed || _client is not { } client || client.ActorId is not { } actor)
        {
            return null;
        }

        var api = client.BaseUrl;
        var generation = _generation;
        var request = ++_operationsAccessRequest;
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var previous = _operationsAccessCancellation;
        _operationsAccessCancellation = cancellation;
        previous?.Cancel();
        previous?.Dispose();

        try
        {
            OperationsAccessProbe result;
            try
            {
                var probe = await client.GetOperationsAccessAsync(cancellation.Token);
                // A response for another actor counts as a failure, not a denial, so the retry
                // label appears.
                if (probe.ActorId != actor)
                {
                    result = OperationsAccessProbe.Failed;
                }
                else
                {
                    result = probe.Granted ? OperationsAccessProbe.Granted : OperationsAccessProbe.Denied;
                }
            }
            catch (Exception error) when (
                error is MilanorApiException or HttpRequestException or OperationCanceledException or
                System.Text.Json.JsonException or ObjectDisposedException)
            {
                // Timeouts and cancellations also land here. When a newer probe cancelled this
                // one, the request check below discards the result.
                result = OperationsAccessProbe.Failed;
            }

            if (_disposed || request != _operationsAccessRequest ||
                generation != _generation ||
                !ReferenceEquals(_client, client) ||
                client.ActorId != actor ||
                client.BaseUrl != api)
            {
                return null;
            }

            ApplyOperationsAccess(
                granted: result == OperationsAccessProbe.Granted,
                failed: result == OperationsAccessProbe.Failed);
            return result;
        }
        finally
        {
            // A newer probe may already own the field, so it is cleared only if it still holds
            // this source. This source is disposed in every case.
            if (ReferenceEquals(_operationsAccessCancellation, cancellation))
            {
                _operationsAccessCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// CanShowOperations and OperationsLabel are derived from these two values, so both are
    /// re-raised.
    /// </summary>
    private void ApplyOperationsAccess(bool granted, bool failed)
    {
        CanOperate = granted;
        _operationsAccessFailed = failed;
        OnPropertyChanged(nameof(CanShowOperations));
        OnPropertyChanged(nameof(OperationsLabel));
    }

    public bool CanOperate
    {
        get => _canOperate;
        private set => SetProperty(ref _canOperate, value);
    }

    /// <summary>
    /// Shown when access was granted, or when the probe failed so the user can retry; hidden after
    /// a clean denial.
    /// </summary>
    public bool CanShowOperations => CanOperate || _operationsAccessFailed;

    public string OperationsLabel => _operationsAccessFailed ? "运营 · 重试" : "运营";

    public int UnreadCount => _notifications?.UnreadCount ?? 0;

    public string MessageLabel => UnreadCount > 0 ? $"消息 ({UnreadCount})" : "消息";

    public bool HasLocalRuntime => _localRuntime is not null;

    public string LocalRuntimeWarning
    {
        get => _localRuntimeWarning;
        private set => SetProperty(ref _localRuntimeWarning, value);
    }

    /// <summary>
    /// Assigned in InitializeAdditionalNavigation, which the constructor calls, hence the
    /// null-forgiving initializers.
    /// </summary>
    public RelayCommand ShowWalletCommand { get; private set; } = null!;
    public RelayCommand ShowNotificationsCommand { get; private set; } = null!;
    public RelayCommand ShowOperationsCommand { get; private set; } = null!;
    public RelayCommand ShowLocalRuntimeCommand { get; private set; } = null!;

    private void InitializeAdditionalNavigation()
    {
        ShowWalletCommand = new RelayCommand(OpenWallet);
        ShowNotificationsCommand = new RelayCommand(OpenNotifications);
        ShowOperationsCommand = new RelayCommand(OpenOperations);
        ShowLocalRuntimeCommand = new RelayCommand(OpenLocalRuntime);
    }

    public void OpenWallet()
    {
        if (_wallet is null)
        {
            return;
        }

        SetPage(_wallet);
        _ = _wallet.LoadAsync();
    }

    public void OpenNotifications()
    {
        if (_notifications is null)
        {
            return;
        }

        SetPage(_notifications);
        _ = _notifications.LoadAsync();
    }

    public void OpenOperations()
    {
        _ = OpenOperationsAsync();
    }

    /// <summary>
    /// Reveals the operations page only after a fresh probe returns a current result. Granted,
    /// denied and failed all open it; a null result, a session change or a navigation made while
    /// the probe ran leaves the page unopened.
    /// </summary>
    private async Task OpenOperationsAsync()
    {
        if (_disposed || !IsAuthenticated || _operations is not { } page ||
            _client is not { } client)
        {
            return;
        }
        // This probe crosses the authenticated API boundary before revealing the page.
        var generation = _generation;
        var navigation = _navigationGeneration;
        if (await RefreshCapabilitiesAsync() is null || _disposed ||
            generation != _generation || navigation != _navigationGeneration ||
            !ReferenceEquals(_client, client) ||
            !ReferenceEquals(_operations, page))
        {
            return;
        }
        SetPage(page);
        await page.LoadAsync();
    }
    public void OpenLocalRuntime()
    {
        if (_localRuntime is null)
        {
            return;
        }

        SetPage(_localRuntime);
        _ = _localRuntime.RefreshAsync();
    }

    /// <summary>
    /// Tears down the session's secondary pages and local runtime. Bumping _generation and
    /// _operationsAccessRequest first makes every in-flight handler and probe discard its result.
    /// Revocation, MCP stop and host disposal run on the thread pool and are waited for
    /// synchronously, so this returns only after the local services have stopped. Local-state
    /// errors in revoke or disposal are ignored, and the MCP stop runs even when revocation fails.
    /// </summary>
    private void DisposeAdditionalPages()
    {
        // Invalidate an in-flight business-page construction immediately.
        _generation++;
        _operationsAccessRequest++;
        var operationsCancellation = _operationsAccessCancellation;
        _operationsAccessCancellation = null;
        operationsCancellation?.Cancel();
        operationsCancellation?.Dispose();
        _wallet?.Dispose();
        _wallet = null;
        _notifications?.Dispose();
        _notifications = null;
        // Unsubscribes the stored delegate before the page is disposed so that late PageState
        // changes cannot reach the shell.
        if (_operations is not null && _operationsStateHandler is not null)
        {
            _operations.PropertyChanged -= _operationsStateHandler;
        }
        _operationsStateHandler = null;
        _operations?.Dispose();
        _operations = null;
        _localRuntime?.Dispose();
        _localRuntime = null;
        OnPropertyChanged(nameof(HasLocalRuntime));
        LocalRuntimeWarning = string.Empty;
        _branerenPairing?.Dispose();
        _branerenPairing = null;
        _mcpSettings?.Dispose();
        _mcpSettings = null;
        // Sign-out/session expiry must revoke the relay session, not only stop
        // localhost listeners.
        var host = _localHost;
        var server = _mcpServer;
        Task.Run(async () =>
        {
            try
            {
                if (host is not null)
                {
                    await host.RevokeSessionAsync().ConfigureAwait(false);
                }
            }
            catch (Exception error) when (IsLocalStateFailure(error))
            {
            }
            finally
            {
                await StopLocalMcpAsync(server).ConfigureAwait(false);
            }

            if (host is not null)
            {
                try
                {
                    await host.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception error) when (IsLocalStateFailure(error))
                {
                }
            }
        }).GetAwaiter().GetResult();
        _localHost = null;
        _mcpServer = null;
        _localAssistant = null;
        // Resets both flags, which hides the operations entry until the next session probes again.
        ApplyOperationsAccess(granted: false, failed: false);
    }

    /// <summary>
    /// Each Open method does nothing before its page exists, that is, without a session. Otherwise
    /// it shows the page and reloads it without awaiting.
    /// </summary>
    public void OpenAssistant()
    {
        if (_assistant is null)
        {
            return;
        }

        SetPage(_assistant);
        _ = _assistant.RefreshAllAsync();
    }

    public void OpenTaskCenter()
    {
        if (_taskCenter is null)
        {
            return;
        }

        SetPage(_taskCenter);
        _ = _taskCenter.LoadAsync();
    }

    public void OpenProfile()
    {
        if (_profile is null)
        {
            return;
        }

        SetPage(_profile);
        _ = _profile.LoadAsync();
    }

    /// <summary>
    /// Besides loading settings, it re-probes operations access so a granted or revoked permission
    /// shows up.
    /// </summary>
    public void OpenSettings()
    {
        if (_settings is null)
        {
            return;
        }

        SetPage(_settings);
        _settings.ReportStatus("登录状态有效。", false, true);
        _ = _settings.LoadAsync();
        _ = RefreshCapabilitiesAsync();
    }

    /// <summary>
    /// Builds a new detail page on each call and disposes the previous one; the session's claimant
    /// delegation is shared with it.
    /// </summary>
    public void OpenTaskDetail(Guid taskId)
    {
        if (_client is null || string.IsNullOrWhiteSpace(_client.ActorId))
        {
            return;
        }

        _detail?.Dispose();
        _detail = new TaskDetailViewModel(
            _client,
            _client.ActorId,
            taskId,
            this,
            _claimantDelegation);
        SetPage(_detail);
        _ = _detail.LoadAsync();
    }

    public void SessionExpired()
    {
        Logout("登录状态已失效，请重新登录。");
    }

    /// <summary>
    /// Deactivates the assistant when leaving it, activates it when entering it, and disposes the
    /// detail page whenever any other page is shown. The navigation counter is bumped before the
    /// same-page check, so even reselecting the current page invalidates a pending
    /// OpenOperationsAsync.
    /// </summary>
    private void SetPage(object page)
    {
        _navigationGeneration++;
        if (ReferenceEquals(_currentPage, page))
        {
            return;
        }

        if (_currentPage is AssistantViewModel previousAssistant)
        {
            previousAssistant.Deactivate();
        }

        if (_detail is not null && !ReferenceEquals(_detail, page))
        {
            _detail.Dispose();
            _detail = null;
        }

        CurrentPage = page;
        if (page is AssistantViewModel nextAssistant)
        {
            nextAssistant.Activate();
        }
    }

    private void RaiseNavigationChanged()
    {
        OnPropertyChanged(nameof(IsAssistantActive));
        OnPropertyChanged(nameof(IsTasksActive));
        OnPropertyChanged(nameof(IsProfileActive));
        OnPropertyChanged(nameof(IsSettingsActive));
    }

    /// <summary>
    /// Uses a throwaway client for the given base URL only to obtain a LoginResponse.
    /// CompleteLoginAsync later binds the session to a new client.
    /// </summary>
    private async Task<LoginResponse> AuthenticateAsync(
        string baseUrl,
        string actorId,
        string password,
        bool register)
    {
        using var client = _clientFactory(baseUrl);
        return register
            ? await client.RegisterAsync(actorId, password, CancellationToken.None)
            : await client.LoginAsync(actorId, password, CancellationToken.None);
    }

    /// <summary>
    /// Replaces any pending restore and the previous client with a client bound to the login
    /// response, saves the session including its token, then starts it.
    /// </summary>
    private async Task CompleteLoginAsync(LoginResponse login, string baseUrl)
    {
        if (_disposed)
        {
            return;
        }

        // Cancelling first makes a restore that finishes later find it no longer owns
        // _restoreCancellation and give up.
        CancelSessionRestore();
        _client?.Dispose();
        _apiBaseUrl = MilanorApiClient.NormalizeBaseUrl(baseUrl);
        _client = CreateClient(_apiBaseUrl);
        _client.ApplySession(login);
        _store.Save(new DesktopSession
        {
            ApiBaseUrl = _apiBaseUrl,
            ActorId = login.ActorId,
            AccessToken = login.AccessToken,
            ExpiresAt = login.ExpiresAt
        });

        await StartSessionAsync();
    }

    /// <summary>
    /// The saved session holds only the normalized base URL, which drops any stored token before
    /// the forced logout.
    /// </summary>
    private Task SaveServiceAddressAsync(string baseUrl)
    {
        // Persist only public connection metadata.
        var normalized = MilanorApiClient.NormalizeBaseUrl(baseUrl);
        _apiBaseUrl = normalized;
        _store.Save(new DesktopSession { ApiBaseUrl = normalized });
        Login.ApiBaseUrl = normalized;
        Logout("服务地址已保存，请使用新地址重新登录。");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Order: cancel any restore, dispose the pages (which also stops the local host), dispose the
    /// client, then save a session with only the base URL so no token stays stored, and reset the
    /// login form with the optional message.
    /// </summary>
    private void Logout(string? message = null)
    {
        CancelSessionRestore();
        DisposePages();
        _client?.Dispose();
        _client = null;
        _store.Save(new DesktopSession { ApiBaseUrl = _apiBaseUrl });
        IsAuthenticated = false;
        CurrentPage = null;
        ActorLabel = string.Empty;
        Login.ApiBaseUrl = _apiBaseUrl;
        Login.ResetForm();
        if (!string.IsNullOrWhiteSpace(message))
        {
            Login.ReportStatus(message);
        }
    }

    private void DisposePages()
    {
        DisposeAdditionalPages();
        _assistant?.Dispose();
        _assistant = null;
        _taskCenter?.Dispose();
        _taskCenter = null;
        _profile?.Dispose();
        _profile = null;
        _detail?.Dispose();
        _detail = null;
        // Unlike the other pages, the delegation session is disposed asynchronously and not
        // awaited here.
        _claimantDelegation?.DisposeAsync();
        _claimantDelegation = null;
        _settings?.Dispose();
        _settings = null;
    }

    /// <summary>
    /// Validates a stored token by fetching capabilities with a new client and a 15-second timeout.
    /// On success that client becomes _client and the session starts; otherwise the client is
    /// disposed.
    /// </summary>
    private async Task RestoreSessionAsync(string actorId, string accessToken, DateTimeOffset expiresAt)
    {
        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        _restoreCancellation = cancellation;
        // Any login attempt started meanwhile changes this number, which makes this restore lose.
        var attempt = Login.AttemptGeneration;
        var client = CreateClient(_apiBaseUrl);
        client.ApplySession(actorId, accessToken, expiresAt);
        DesktopCapabilitiesResponse? capabilities = null;
        Exception? failure = null;
        try
        {
            capabilities = await client.GetCapabilitiesAsync(cancellation.Token);
        }
        catch (Exception error) when (
            error is MilanorApiException or HttpRequestException or OperationCanceledException or
            System.Text.Json.JsonException)
        {
            failure = error;
        }

        var owned = ReferenceEquals(_restoreCancellation, cancellation);
        if (owned)
        {
            _restoreCancellation = null;
        }
        cancellation.Dispose();
        // A sign-in, sign-out, disposal or any login attempt started meanwhile wins over this restore.
        var current = owned && !_disposed && Login.AttemptGeneration == attempt;
        // Missing capabilities or capabilities for another actor count as a failed restore.
        if (!current || capabilities?.ActorId != actorId)
        {
            client.Dispose();
            if (!current)
            {
                return;
            }
            // Only a refused session is dropped; an unreachable server keeps it for the next start.
            if (failure is null or MilanorApiException { IsUnauthorized: true })
            {
                // failure is null here when the server answered for a different actor, so that
                // case logs out as well.
                Logout("登录状态已失效，请重新登录。");
            }
            else
            {
                // Network errors and timeouts keep the stored session, so the next start tries
                // again.
                Login.ReportStatus("无法连接共工服务，请检查网络或服务地址。");
            }
            return;
        }

        _client = client;
        await StartSessionAsync();
    }

    /// <summary>
    /// Only cancels. RestoreSessionAsync disposes its own token source once the request returns.
    /// </summary>
    private void CancelSessionRestore()
    {
        var restore = _restoreCancellation;
        _restoreCancellation = null;
        restore?.Cancel();
    }

    /// <summary>
    /// Every client gets a SessionInvalidated handler that is posted to the UI thread and logs out
    /// only if that client is still the current one, so an old client's event is ignored.
    /// </summary>
    private MilanorApiClient CreateClient(string baseUrl)
    {
        var client = _clientFactory(baseUrl);
        client.SessionInvalidated += (_, _) =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed && ReferenceEquals(_client, client))
                {
                    SessionExpired();
                }
            });
        return client;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that every in-flight continuation sees the shell as disposed before pages
        // and client are released.
        _disposed = true;
        CancelSessionRestore();
        Login.ResetForm();
        DisposePages();
        _client?.Dispose();
        _client = null;
    }
}
