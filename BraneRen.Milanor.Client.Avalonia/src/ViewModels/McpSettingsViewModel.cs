using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Mcp;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>Directly controls the opt-in loopback MCP service without delegating authority to the UI.</summary>
public sealed class McpSettingsViewModel : ObservableObject, IDisposable
{
    private readonly DesktopLocalHost host;
    private readonly McpLocalServer server;
    private readonly MilanorApiClient api;
    private readonly string preferencePath;
    private readonly CancellationTokenSource cancellation = new();
    private readonly DispatcherTimer refreshTimer;
    private readonly List<BusinessToolDefinition> definitions = [];
    private bool initialized;
    private bool disposed;
    private bool busy;
    private bool refreshing;
    private string clientName = "Codex";
    private bool revealConfiguration;
    private bool canDelegate;
    private string status = "开启后，可让你信任的本机 AI 使用共工任务能力。";
    private bool statusIsError;
    private int durationIndex = 1;
    private int permissionIndex;
    private int formatIndex;
    private string? issuedToken;
    private string? issuedGrantId;
    private long configurationGeneration;
    private string? connectionStateSignature;
    private DateTimeOffset issuedExpiry;

    public McpSettingsViewModel(DesktopLocalHost host, McpLocalServer server, MilanorApiClient api, string settingsDirectory)
    {
        this.host = host;
        this.server = server;
        this.api = api;
        preferencePath = Path.Combine(settingsDirectory, "mcp-settings.json");
        ToggleServiceCommand = new AsyncRelayCommand(() => SetServiceEnabledAsync(!IsServiceEnabled), () => !IsBusy);
        CreateConnectionCommand = new AsyncRelayCommand(CreateConnectionAsync, () => CanCreateConnection);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        ClearConfigurationCommand = new RelayCommand(ClearConfiguration, () => HasConfiguration);
        ToggleToolCatalogCommand = new RelayCommand(() => IsToolCatalogVisible = !IsToolCatalogVisible);
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        refreshTimer.Tick += async (_, _) => await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>Parameter presets; Custom exposes the full read-only/side-effect capability list.</summary>
    public string[] PermissionPresets { get; } = ["只读查看", "任务协作", "自定义权限"];
    /// <summary>Token lifetimes offered for the desktop preset.</summary>
    public string[] DurationOptions { get; } = ["15 分钟", "1 小时", "4 小时"];
    /// <summary>Configuration formats for common local AI integrations.</summary>
    public string[] ConfigurationFormats { get; } = ["Codex · HTTP", "通用 · HTTP JSON", "通用 · stdio JSON"];
    /// <summary>Complete capability catalog, including operations that require local Agent confirmation.</summary>
    public ObservableCollection<GrantedToolOption> Tools { get; } = [];
    private readonly List<McpToolCatalogItemViewModel> toolCatalog = [];
    private string toolSearchText = "";
    private int selectedToolFilterIndex;
    private bool applyingPreset;

    /// <summary>Every MCP-exposable tool with its authorization risk.</summary>
    public IReadOnlyList<McpToolCatalogItemViewModel> ToolCatalog => toolCatalog;
    private bool isToolCatalogVisible;
    /// <summary>Opt-in disclosure for the complete catalog.</summary>
    public RelayCommand ToggleToolCatalogCommand { get; }
    /// <summary>Whether the full catalog is visible below the summary.</summary>
    public bool IsToolCatalogVisible { get => isToolCatalogVisible; set { if (SetProperty(ref isToolCatalogVisible, value)) OnPropertyChanged(nameof(ToolCatalogActionLabel)); } }
    /// <summary>Button label for showing or hiding the catalog.</summary>
    public string ToolCatalogActionLabel => IsToolCatalogVisible ? "收起工具" : "查看工具";
    /// <summary>Search across names, descriptions, categories, and authorization identifiers.</summary>
    public string ToolSearchText { get => toolSearchText; set { if (SetProperty(ref toolSearchText, value)) RefreshToolCatalog(); } }
    /// <summary>0 = all, 1 = selected in the current proposed connection.</summary>
    public int SelectedToolFilterIndex { get => selectedToolFilterIndex; set { if (SetProperty(ref selectedToolFilterIndex, value)) RefreshToolCatalog(); } }
    /// <summary>Available filter modes, using explicit choices instead of ambiguous toggles.</summary>
    public string[] ToolCatalogFilters { get; } = ["全部工具", "当前方案已选择"];
    /// <summary>Filtered rows rendered by the virtualized catalog list.</summary>
    public ObservableCollection<McpToolCatalogItemViewModel> VisibleToolCatalog { get; } = [];
    /// <summary>Whether the current search/filter has matching tools.</summary>
    public bool HasCatalogResults => VisibleToolCatalog.Count > 0;
    /// <summary>Stable count for accessibility and test assertions.</summary>
    public string ToolCatalogSummary => $"显示 {VisibleToolCatalog.Count} / {toolCatalog.Count} 项工具 · 当前方案已选择 {toolCatalog.Count(item => item.IsSelected)} 项";

    /// <summary>Recent local connections, shown newest first.</summary>
    public ObservableCollection<McpConnectionViewModel> Connections { get; } = [];

    /// <summary>Starts or stops the service and, on stop, revokes active external connections.</summary>
    public AsyncRelayCommand ToggleServiceCommand { get; }
    /// <summary>Creates one least-privilege connection and reveals its configuration once.</summary>
    public AsyncRelayCommand CreateConnectionCommand { get; }
    /// <summary>Refreshes service state and connection records.</summary>
    public AsyncRelayCommand RefreshCommand { get; }
    /// <summary>Clears the in-memory token configuration without revoking the connection.</summary>
    public RelayCommand ClearConfigurationCommand { get; }

    /// <summary>Whether the opt-in loopback endpoint is running.</summary>
    public bool IsServiceEnabled => server.IsRunning;
    /// <summary>Whether any service operation is active.</summary>
    public bool IsBusy { get => busy; private set { if (SetProperty(ref busy, value)) UpdateState(); } }
    /// <summary>Compact status label.</summary>
    public string ServiceStateLabel => IsServiceEnabled ? "已开启" : "已关闭";
    /// <summary>Button label reflecting the next action.</summary>
    public string ServiceActionLabel => IsServiceEnabled ? "关闭 MCP" : "开启 MCP";
    /// <summary>Current local endpoint, or a disabled placeholder.</summary>
    public string EndpointLabel => server.Endpoint?.ToString() ?? "开启服务后生成本机连接地址";
    /// <summary>User-facing operation result or local disclosure text.</summary>
    public string Status { get => status; private set => SetProperty(ref status, value); }
    /// <summary>Whether the status is an actionable error.</summary>
    public bool StatusIsError { get => statusIsError; private set => SetProperty(ref statusIsError, value); }
    /// <summary>Whether any recorded connection should be shown.</summary>
    public bool HasConnections => Connections.Count > 0;
    /// <summary>Compact connection history count; active count excludes expired entries.</summary>
    public string ConnectionCountLabel => $"已创建的连接 · {Connections.Count(item => item.IsActive)} 个有效";
    /// <summary>Whether the service is running and no operation is in progress.</summary>
    public bool CanCreateConnection => IsServiceEnabled && !IsBusy;

    /// <summary>Whether the server is running with an unexpired in-memory connection configuration.</summary>
    public bool HasConfiguration => issuedToken is not null && issuedExpiry > DateTimeOffset.UtcNow && IsServiceEnabled;

    /// <summary>Human-readable connection application name; required before authorization reaches disk.</summary>
    public string ClientName { get => clientName; set => SetProperty(ref clientName, value); }

    /// <summary>Whether to permit local-Agent delegation for this connection. This is not a bypass; every mutating task still requires confirmation.</summary>
    public bool CanDelegate
    {
        get => canDelegate;
        set
        {
            if (SetProperty(ref canDelegate, value)) RefreshToolCatalog();
        }
    }
    /// <summary>Selected authorization preset.</summary>
    public int SelectedPermissionIndex
    {
        get => permissionIndex;
        set
        {
            if (SetProperty(ref permissionIndex, value))
            {
                ApplyPreset();
                OnPropertyChanged(nameof(IsCustomPermission));
                OnPropertyChanged(nameof(PermissionDescription));
            }
        }
    }
    /// <summary>Whether the full catalog is intentionally editable.</summary>
    public bool IsCustomPermission => SelectedPermissionIndex == 2;
    /// <summary>Non-technical authority summary for the selected preset.</summary>
    public string PermissionDescription => SelectedPermissionIndex switch
    {
        1 => "可发布、接取、提交和验收任务。每次写操作仍需要你在“本地 Agent”中批准。",
        2 => "只开放下方选中的能力；本机文件、浏览器和运营权限需要单独选择。",
        _ => "仅查看任务、模板和当前账号信息，不开放钱包、文件或运营能力。"
    };
    /// <summary>Selected expiration duration index.</summary>
    public int SelectedDurationIndex { get => durationIndex; set => SetProperty(ref durationIndex, value); }
    /// <summary>Selected configuration format index.</summary>
    public int SelectedFormatIndex
    {
        get => formatIndex;
        set
        {
            if (SetProperty(ref formatIndex, value))
            {
                OnPropertyChanged(nameof(ConfigurationPreview));
                OnPropertyChanged(nameof(ConfigurationInstructions));
            }
        }
    }
    /// <summary>Whether to display the bearer token in the preview.</summary>
    public bool RevealConfiguration
    {
        get => revealConfiguration;
        set
        {
            if (SetProperty(ref revealConfiguration, value)) OnPropertyChanged(nameof(ConfigurationPreview));
        }
    }
    /// <summary>Configuration content; masked by default to avoid screenshot/plain-text exposure.</summary>
    public string ConfigurationPreview => HasConfiguration
        ? BuildConfiguration(RevealConfiguration ? issuedToken! : "••••••••（复制时包含完整令牌）")
        : string.Empty;
    /// <summary>Expiry disclosure for the current configuration.</summary>
    public string ConfigurationExpiryLabel => HasConfiguration
        ? $"此连接有效至 {issuedExpiry.ToLocalTime():yyyy-MM-dd HH:mm}，退出账号或关闭 MCP 后立即失效。"
        : string.Empty;
    /// <summary>Non-confirmatory instructions for placing the connection in the selected client.</summary>
    public string ConfigurationInstructions => SelectedFormatIndex == 0
        ? "复制后添加到 Codex 的 MCP 配置（config.toml），再刷新 MCP 连接。保持共工桌面运行。"
        : "复制到 AI 客户端的 MCP 配置中，保留已有的其他服务器配置。保持共工桌面运行。";

    /// <summary>Loads local policy and connection state.</summary>
    public async Task InitializeAsync()
    {
        // Set before the load starts, so calling again after a failed or cancelled load does not
        // load a second time.
        if (initialized || disposed) return;
        initialized = true;
        await RunAsync(async () =>
        {
            // Tools and the catalog are built once from this list; ApplyPreset looks tools up in
            // it by name.
            definitions.AddRange(await host.ListToolsAsync(null, cancellation.Token));
            foreach (BusinessToolDefinition tool in definitions)
            {
                GrantedToolOption option = new(tool.Name, tool.Description, tool.Scope, false);
                option.PropertyChanged += (_, args) =>
                {
                    // Preset application changes many options at once and refreshes the catalog a
                    // single time afterwards, so per-option refreshes are suppressed while it
                    // runs.
                    if (!applyingPreset && args.PropertyName == nameof(GrantedToolOption.IsSelected)) RefreshToolCatalog();
                };
                Tools.Add(option);
            }
            toolCatalog.AddRange(McpToolCatalog.Create(definitions, true).Select(entry => new McpToolCatalogItemViewModel(entry)));
            ApplyPreset();
            // ApplyPreset returns early for the custom preset without refreshing, so the catalog
            // is refreshed here as well.
            RefreshToolCatalog();
            if (File.Exists(preferencePath))
            {
                // A malformed file raises JsonException, which RunAsync reports as the status. A
                // file holding only null leaves the service off.
                McpPreference? preference = JsonSerializer.Deserialize<McpPreference>(await File.ReadAllTextAsync(preferencePath, cancellation.Token));
                if (preference?.Enabled == true)
                {
                    // Process death cannot run shutdown cleanup. Revoke only persisted active grants at startup; grants issued this launch are still active.
                    await RevokeActiveConnectionsAsync();
                    await server.StartAsync(ct: cancellation.Token);
                }
            }
            await LoadConnectionsAsync();
            UpdateState();
        });
        // A window closed during the load must not leave a running timer behind.
        if (!disposed) refreshTimer.Start();
    }

    /// <summary>Raised when the service is being disabled, before external grants are revoked; local Agent stays operational.</summary>
    public event Action? ServiceDisabled;
    /// <summary>Raised before a revoke request; owners stop matching Milanor events before authority is removed.</summary>
    public event Action<LocalGrantInfo>? ConnectionRevoking;

    /// <summary>Enables only a live session-backed endpoint, or disables it without confirmation because disabling removes authority.</summary>
    public async Task SetServiceEnabledAsync(bool enabled)
    {
        await RunAsync(async () =>
        {
            if (enabled)
            {
                // Already running: returning here keeps the grants issued this launch, whose
                // tokens may still be in use.
                if (server.IsRunning) return;
                // Restart cannot resurrect the in-memory token; never replay a session-bound grant from a previous run.
                await RevokeActiveConnectionsAsync();
                await server.StartAsync(ct: cancellation.Token);
                // If the preference cannot be saved, the endpoint is stopped again so the running
                // state matches what the next launch will do. CancellationToken.None lets the stop
                // run even if cancellation has been requested.
                try { await SavePreferenceAsync(true); }
                catch
                {
                    await server.StopAsync(CancellationToken.None);
                    throw;
                }
                SetStatus("MCP 已开启。创建连接后，将配置添加到你的 AI 客户端。");
            }
            else
            {
                // The token is dropped first so it is gone even if revocation below throws.
                ClearConfiguration();
                ServiceDisabled?.Invoke();
                try { await RevokeActiveConnectionsAsync(); }
                finally
                {
                    // The endpoint must close even if revocation cannot be completed.
                    await server.StopAsync(CancellationToken.None);
                }
                // Reached only when revocation succeeded; if it threw, the saved preference keeps
                // its previous value.
                await SavePreferenceAsync(false);
                SetStatus("MCP 已关闭，已有外部连接授权已撤销。本地 Agent 仍可使用。");
            }
            await LoadConnectionsAsync();
        });
    }

    /// <summary>Creates a persisted bounded grant and reveals its bearer token exactly once.</summary>
    public async Task CreateConnectionAsync()
    {
        await RunAsync(async () =>
        {
            if (!server.IsRunning) throw new InvalidOperationException("请先开启 MCP。");
            string name = ClientName.Trim();
            // Checked after trimming, so a name of only whitespace is rejected.
            if (name is not { Length: >= 1 and <= 100 }) throw new ArgumentException("连接名称需要 1 到 100 个字符。");
            string[] selected = Tools.Where(item => item.IsSelected).Select(item => item.Name).ToArray();
            // An empty tool list is allowed only when delegation is on; otherwise the grant would
            // carry no capability.
            if (selected.Length == 0 && !CanDelegate) throw new ArgumentException("请至少选择一项能力，或允许委托本地 Agent。");
            // Index 0 is 15 minutes and 2 is 240; any other index, including the default 1, gives
            // 60.
            int minutes = SelectedDurationIndex switch { 0 => 15, 2 => 240, _ => 60 };
            DateTimeOffset expiry = DateTimeOffset.UtcNow.AddMinutes(minutes);
            // More than 2 seconds must remain, so the clamped expiry below (session expiry minus 1
            // s) still lies in the future.
            DateTimeOffset sessionExpiry = api.ExpiresAt is { } value && value > DateTimeOffset.UtcNow.AddSeconds(2)
                ? value
                : throw new InvalidOperationException("登录已过期，请重新登录后创建连接。");
            // Example: with 4 hours selected and a session ending in 30 minutes, the grant ends 1
            // second before the session.
            if (expiry >= sessionExpiry) expiry = sessionExpiry.AddSeconds(-1); // The login session bounds the grant.
            // ClearConfiguration increments the generation. A change while the grant is being
            // issued means the token would not be shown, so the fresh grant is revoked instead of
            // left active.
            long generation = configurationGeneration;
            CancellationToken ct = cancellation.Token;
            IssuedLocalGrant issued = await host.IssueGrantAsync(new LocalGrantRequest(name, selected, CanDelegate, expiry, null), ct);
            if (disposed) return;
            if (generation != configurationGeneration)
            {
                await host.RevokeGrantAsync(issued.Grant.Id, ct);
                await LoadConnectionsAsync();
                if (!disposed) SetStatus("已离开 MCP 配置，本次未交付的连接已撤销。");
                return;
            }
            issuedToken = issued.Token;
            issuedGrantId = issued.Grant.Id;
            // The expiry returned with the grant is kept rather than the value requested.
            issuedExpiry = issued.Grant.ExpiresAt;
            // A new token always starts masked.
            RevealConfiguration = false;
            await LoadConnectionsAsync();
            // LoadConnectionsAsync clears the configuration when the new grant is not listed as
            // active, which also changes the generation.
            if (disposed || generation != configurationGeneration) return;
            SetStatus("连接已创建。请现在复制配置；离开 MCP 配置后将不再显示本次令牌。");
            UpdateState();
        });
    }

    /// <summary>Refreshes connection history and clears an unavailable configuration without resetting a running preview.</summary>
    public async Task RefreshAsync()
    {
        // The timer fires every 4 seconds. Ticks are skipped while a command runs or an earlier
        // refresh is still awaiting, so refreshes never overlap.
        if (disposed || IsBusy || refreshing) return;
        refreshing = true;
        try
        {
            await LoadConnectionsAsync();
            // A null session expiry makes this comparison false, so a missing session expiry alone
            // does not clear the configuration.
            if (issuedToken is not null && (!server.IsRunning || issuedExpiry <= DateTimeOffset.UtcNow || api.ExpiresAt <= DateTimeOffset.UtcNow)) ClearConfiguration();
            UpdateState();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (IsExpectedException(exception)) { SetStatus(exception.Message, true); }
        finally { refreshing = false; }
    }

    /// <summary>Revokes one connection authorization.</summary>
    private async Task RevokeAsync(string id)
    {
        await RunAsync(async () =>
        {
            // The grant is looked up first so ConnectionRevoking receives its details. An id that
            // is no longer listed is still revoked, just without the event.
            LocalGrantInfo? grant = (await host.ListGrantsAsync(cancellation.Token)).SingleOrDefault(item => item.Id == id);
            if (grant is not null) ConnectionRevoking?.Invoke(grant);
            await host.RevokeGrantAsync(id, cancellation.Token);
            // Only the connection whose token is currently shown clears the preview.
            if (id == issuedGrantId) ClearConfiguration();
            // Returning to the page while the remote MCP tool response is in flight can dispose the ViewModel before this local continuation runs.
            if (disposed) return;
            await LoadConnectionsAsync();
            if (!disposed) SetStatus("连接授权已撤销，该 AI 客户端将无法继续访问。");
        });
    }

    /// <summary>Provides the unmasked configuration only for Avalonia's clipboard copy command.</summary>
    public string GetConfigurationForCopy()
    {
        // Expiry is re-checked at copy time, so a token past its expiry is never copied.
        if (!HasConfiguration) throw new InvalidOperationException("配置已过期或已清除，请重新创建连接。");
        return BuildConfiguration(issuedToken!);
    }

    /// <summary>Updates status after the platform clipboard operation.</summary>
    public void ReportCopyResult(bool succeeded)
    {
        SetStatus(succeeded ? "连接配置已复制。请只粘贴到你信任的本机 AI 客户端。" : "未能复制配置，请检查剪贴板后重试。", !succeeded);
    }

    /// <summary>Removes plain-text preview content while leaving the record active for expiry/revocation.</summary>
    public void ClearConfiguration()
    {
        configurationGeneration++;
        issuedToken = null;
        issuedGrantId = null;
        RevealConfiguration = false;
        UpdateState();
    }

    private void ApplyPreset()
    {
        // The custom preset keeps whatever the user selected.
        if (SelectedPermissionIndex == 2) return;
        // Presets define a complete authorization, including removing tools from an earlier manual selection.
        applyingPreset = true;
        try
        {
            foreach (GrantedToolOption option in Tools)
            {
                // Tools is built one to one from definitions, so this finds exactly one match
                // while tool names are unique; a duplicate name would throw.
                BusinessToolDefinition definition = definitions.Single(item => item.Name == option.Name);
                // account.read is always selected. Tasks tools are selected when read-only for
                // preset 0 and all selected for preset 1. Every other scope is deselected.
                // Example: a non-read-only tasks tool is selected only under preset 1.
                option.IsSelected = definition.Scope == "account.read" ||
                                    (definition.Scope.StartsWith("tasks.", StringComparison.Ordinal) && (SelectedPermissionIndex == 1 || definition.IsReadOnly));
            }
        }
        finally { applyingPreset = false; }
        RefreshToolCatalog();
    }

    private void RefreshToolCatalog()
    {
        HashSet<string> selected = Tools.Where(item => item.IsSelected).Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        // Delegation is passed along because it affects each row's shown state, not just the
        // selection.
        foreach (McpToolCatalogItemViewModel item in toolCatalog) item.UpdateSelection(selected, CanDelegate);
        string query = ToolSearchText.Trim();
        List<McpToolCatalogItemViewModel> filtered = [];
        foreach (McpToolCatalogItemViewModel item in toolCatalog)
        {
            if (SelectedToolFilterIndex == 1 && !item.IsSelected) continue;
            if (query.Length > 0 && !item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && !item.Description.Contains(query, StringComparison.OrdinalIgnoreCase) && !item.Scope.Contains(query, StringComparison.OrdinalIgnoreCase) && !item.GroupLabel.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            filtered.Add(item);
        }
        // The visible list is rebuilt only when its contents or order changed, so the virtualized
        // list is not reset on every selection change.
        if (!filtered.SequenceEqual(VisibleToolCatalog))
        {
            VisibleToolCatalog.Clear();
            foreach (McpToolCatalogItemViewModel item in filtered) VisibleToolCatalog.Add(item);
        }
        OnPropertyChanged(nameof(ToolCatalogSummary));
        OnPropertyChanged(nameof(HasCatalogResults));
    }

    private async Task LoadConnectionsAsync()
    {
        IReadOnlyList<LocalGrantInfo> grants = await host.ListGrantsAsync(cancellation.Token);
        if (disposed) return;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The shown token is dropped once its grant is revoked, expired or no longer listed.
        if (issuedGrantId is not null && !grants.Any(item => item.Id == issuedGrantId && !item.Revoked && item.ExpiresAt > now)) ClearConfiguration();
        // false sorts before true, so active grants come first, each group ordered by latest
        // expiry.
        LocalGrantInfo[] ordered = grants.OrderBy(item => item.Revoked || item.ExpiresAt <= now).ThenByDescending(item => item.ExpiresAt).ToArray();
        // The signature includes the computed Active flag, so an expiry passing between ticks
        // still rebuilds the list. Tool names are sorted so that order alone counts as no change.
        string signature = JsonSerializer.Serialize(ordered.Select(item => new
        {
            item.Id,
            item.ClientName,
            item.Revoked,
            item.ExpiresAt,
            item.CanDelegate,
            Active = !item.Revoked && item.ExpiresAt > now,
            Tools = item.ToolNames.Order(StringComparer.Ordinal).ToArray()
        }));
        // An unchanged signature skips rebuilding, so a 4-second tick does not recreate every row.
        if (string.Equals(signature, connectionStateSignature, StringComparison.Ordinal)) return;
        connectionStateSignature = signature;
        Connections.Clear();
        foreach (LocalGrantInfo grant in ordered) Connections.Add(new McpConnectionViewModel(grant, RevokeAsync));
        OnPropertyChanged(nameof(HasConnections));
        OnPropertyChanged(nameof(ConnectionCountLabel));
    }

    private string BuildConfiguration(string token)
    {
        // Callers reach this only while HasConfiguration holds, which requires a running server.
        string endpoint = server.Endpoint?.ToString() ?? throw new InvalidOperationException("MCP 未运行。");
        // Unescaped text keeps the masked preview and any non-ASCII path readable.
        JsonSerializerOptions options = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // Index 1 is HTTP JSON and 2 is stdio JSON. Every other index, including 0, gives the
        // Codex TOML form.
        return SelectedFormatIndex switch
        {
            1 => JsonSerializer.Serialize(new { mcpServers = new { milanor = new { type = "streamable-http", url = endpoint, headers = new { Authorization = $"Bearer {token}" } } } }, options),
            2 => JsonSerializer.Serialize(new
            {
                mcpServers = new
                {
                    milanor = new
                    {
                        command = Path.Combine(AppContext.BaseDirectory, "mcp-bridge", "BraneRen.Milanor.McpBridge.exe"),
                        args = new[] { "--endpoint", endpoint, "--token-env", "MILANOR_MCP_TOKEN" },
                        env = new { MILANOR_MCP_TOKEN = token }
                    }
                }
            }, options),
            _ => $"[mcp_servers.milanor]{Environment.NewLine}url = {JsonSerializer.Serialize(endpoint, options)}{Environment.NewLine}http_headers = {{ Authorization = {JsonSerializer.Serialize("Bearer " + token, options)} }}"
        };
    }

    private async Task SavePreferenceAsync(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(preferencePath)!);
        // Writing a temporary file and then moving it over the target means a failed write never
        // leaves a truncated preference file.
        string temporary = preferencePath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new McpPreference(enabled)), cancellation.Token);
        File.Move(temporary, preferencePath, true);
    }

    /// <summary>Revokes every local external connection grant without exposing or regenerating their secrets.</summary>
    private async Task RevokeActiveConnectionsAsync()
    {
        foreach (LocalGrantInfo grant in await host.ListGrantsAsync(cancellation.Token))
        {
            // Grants that are already revoked or expired are skipped, so each revoke call targets
            // a still-valid grant.
            if (!grant.Revoked && grant.ExpiresAt > DateTimeOffset.UtcNow) await host.RevokeGrantAsync(grant.Id, cancellation.Token);
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A call made while another operation runs is dropped, not queued.
        if (disposed || IsBusy) return;
        IsBusy = true;
        try { await action(); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (IsExpectedException(exception)) { SetStatus(exception.Message, true); }
        finally { if (!disposed) { IsBusy = false; UpdateState(); } }
    }

    /// <summary>
    /// These are reported as the status text. Any other exception propagates to the caller.
    /// </summary>
    private static bool IsExpectedException(Exception exception) => exception
        is IOException
        or UnauthorizedAccessException
        or JsonException
        or LocalAccessException
        or ArgumentException
        or InvalidOperationException
        or HttpRequestException;

    private void SetStatus(string message, bool error = false)
    {
        Status = message;
        StatusIsError = error;
    }

    private void UpdateState()
    {
        foreach (string property in new[] { nameof(IsServiceEnabled), nameof(ServiceStateLabel), nameof(ServiceActionLabel), nameof(EndpointLabel), nameof(CanCreateConnection), nameof(HasConfiguration), nameof(ConfigurationPreview), nameof(ConfigurationExpiryLabel) }) OnPropertyChanged(property);
        ToggleServiceCommand.RaiseCanExecuteChanged();
        CreateConnectionCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        ClearConfigurationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Stops optional refresh and removes sensitive in-memory configuration on window closure.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The timer stops before cancellation so no new refresh starts against a cancelled source.
        // Cancel runs before Dispose so pending awaits observe the cancellation.
        refreshTimer.Stop();
        cancellation.Cancel();
        ClearConfiguration();
        cancellation.Dispose();
    }

    private sealed record McpPreference(bool Enabled);
}
