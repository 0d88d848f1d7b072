/*
 * Backs a settings screen with three switchable sections: the service address and account, the
 * cloud business memory, and an optional MCP section. Preferences and memory are each read and
 * written through the injected API client. Each has its own busy flag that gates its commands, and
 * its own text-and-error pair for the UI. Every request uses one shared cancellation source, and
 * Dispose cancels it. The request methods check _disposed after their awaited call, so late
 * replies leave state alone. Saving the address, logging out and session expiry are handed to the
 * owner's callback, action and navigator.
 */
using System.ComponentModel;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Client.Avalonia.Services;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// Disposable because it owns the cancellation source that every request in this class is tied to.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly MilanorApiClient _client;
    private readonly Func<string, Task> _saveServiceAddress;
    private readonly Action _logout;
    private readonly IMilanorNavigator _navigator;
    /// <summary>
    /// Cancelled and disposed exactly once, in Dispose. Requests still in flight then end with
    /// OperationCanceledException, which the catch filters swallow silently.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// The last snapshot received from the server, and null until the first load succeeds. Its
    /// Revision goes out with every save, and its Items supply the ids of unchanged lines in
    /// ReadMemoryInputs.
    /// </summary>
    private UserBusinessMemoryResponse? _memory;
    private bool _disposed;
    private bool _memoryEnabled = true;
    private bool _memoryAutoLearn = true;
    private string _skills = string.Empty;
    private string _serviceArea = string.Empty;
    private string _availability = string.Empty;
    private string _workPreference = string.Empty;
    private string _commonRequirement = string.Empty;
    /// <summary>
    /// Starts as the loading message so the memory panel shows progress before LoadAsync has been
    /// called.
    /// </summary>
    private string _memoryStatus = "正在读取云端业务记忆……";
    private bool _memoryBusy;
    /// <summary>
    /// True only after ApplyMemory has run. A reload clears it at the start, and so does a 409
    /// conflict, which keeps save and clear disabled until a fresh load.
    /// </summary>
    private bool _memoryLoaded;
    private bool _memoryStatusIsError;
    private string _apiBaseUrl;
    private string _statusText = string.Empty;
    private bool _statusIsError;
    private bool _statusIsSuccess;
    private bool _autoApproveApplications;
    private bool _preferencesLoaded;
    private bool _preferencesBusy;
    private string _preferencesStatus = string.Empty;
    private bool _preferencesStatusIsError;

    public SettingsViewModel(
        MilanorApiClient client,
        string apiBaseUrl,
        string actorId,
        Func<string, Task> saveServiceAddress,
        Action logout,
        IMilanorNavigator navigator,
        McpSettingsViewModel? mcpSettings = null)
    {
        // Only the client and the three callbacks are null-checked; apiBaseUrl and actorId are
        // stored as given.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _apiBaseUrl = apiBaseUrl;
        _saveServiceAddress = saveServiceAddress ?? throw new ArgumentNullException(nameof(saveServiceAddress));
        _logout = logout ?? throw new ArgumentNullException(nameof(logout));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        McpSettings = mcpSettings;
        ActorId = actorId;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        LogoutCommand = new RelayCommand(_logout);
        BackCommand = new RelayCommand(_navigator.OpenAssistant);
        // Only the busy flag gates reload, so it stays available after a failed load or a conflict
        // even though save and clear are disabled.
        ReloadMemoryCommand = new AsyncRelayCommand(LoadMemoryAsync, () => !_memoryBusy);
        // Save and clear share SaveMemoryAsync. The flag true sends an empty list and switches
        // auto-learn off.
        SaveMemoryCommand = new AsyncRelayCommand(() => SaveMemoryAsync(false), () => CanEditMemory);
        ClearMemoryCommand = new AsyncRelayCommand(() => SaveMemoryAsync(true), () => CanEditMemory);
        ReloadPreferencesCommand = new AsyncRelayCommand(
            LoadPreferencesAsync,
            () => !_preferencesBusy && !_disposed);
        SavePreferencesCommand = new AsyncRelayCommand(
            SavePreferencesAsync,
            () => CanEditPreferences);
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync);
        // Only changes the text field. Nothing is stored until SaveCommand passes validation.
        ResetAddressCommand = new RelayCommand(() => ApiBaseUrl = DesktopSessionStore.DefaultApiBaseUrl);
        ShowAccountSectionCommand = new RelayCommand(() => SelectSection(0));
        ShowMemorySectionCommand = new RelayCommand(() => SelectSection(1));
        // Disabled when no MCP view model was supplied, so section 2 can then be reached only
        // through OpenMcpSettings.
        ShowMcpSectionCommand = new RelayCommand(() => SelectSection(2), () => HasMcpSettings);
    }

    public string ActorId { get; }
    public McpSettingsViewModel? McpSettings { get; }
    public bool HasMcpSettings => McpSettings is not null;
    public bool IsAccountSection => _selectedSection == 0;
    public bool IsMemorySection => _selectedSection == 1;
    public bool IsMcpSection => _selectedSection == 2;
    public RelayCommand ShowAccountSectionCommand { get; }
    public RelayCommand ShowMemorySectionCommand { get; }
    public RelayCommand ShowMcpSectionCommand { get; }
    public void OpenMcpSettings() => SelectSection(2);

    /// <summary>
    /// 0 is account, 1 is memory and 2 is MCP. It starts at 0, so the account section shows first.
    /// </summary>
    private int _selectedSection;

    private void SelectSection(int section)
    {
        // Leaving the MCP section clears its configuration. Reselecting section 2 while already on
        // it keeps the configuration and refreshes again.
        if (_selectedSection == 2 && section != 2)
        {
            McpSettings?.ClearConfiguration();
        }

        _selectedSection = section;
        OnPropertyChanged(nameof(IsAccountSection));
        OnPropertyChanged(nameof(IsMemorySection));
        OnPropertyChanged(nameof(IsMcpSection));
        // Fire-and-forget: the returned task is discarded, so its completion and errors are not
        // observed here.
        if (section == 2) _ = McpSettings?.RefreshAsync();
    }

    public string ActorLabel => "已登录：" + Display.Actor(ActorId);
    public string PageSubtitle => "桌面端 · 账户与当前设备";

    public string ServiceNote => "桌面端业务逻辑可以在本地执行；模型连接和任务数据仍由共工服务统一处理。登录信息只保存在当前设备中，真正的服务地址、模型和密钥由运营端统一管理。";

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set => SetProperty(ref _apiBaseUrl, value);
    }

    /// <summary>
    /// The setters are private, so code outside this class changes the status line only through
    /// ReportStatus.
    /// </summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool StatusIsError { get => _statusIsError; private set => SetProperty(ref _statusIsError, value); }
    public bool StatusIsSuccess { get => _statusIsSuccess; private set => SetProperty(ref _statusIsSuccess, value); }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand LogoutCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand ReloadMemoryCommand { get; }
    public AsyncRelayCommand SaveMemoryCommand { get; }
    public AsyncRelayCommand ClearMemoryCommand { get; }
    public AsyncRelayCommand ReloadPreferencesCommand { get; }
    public AsyncRelayCommand SavePreferencesCommand { get; }
    public AsyncRelayCommand TestConnectionCommand { get; }
    public RelayCommand ResetAddressCommand { get; }

    public bool AutoApproveApplications
    {
        get => _autoApproveApplications;
        set => SetProperty(ref _autoApproveApplications, value);
    }

    public bool PreferencesLoaded
    {
        get => _preferencesLoaded;
        private set => SetProperty(ref _preferencesLoaded, value);
    }

    public bool CanEditPreferences => PreferencesLoaded && !_preferencesBusy && !_disposed;
    public string PreferencesStatus
    {
        get => _preferencesStatus;
        private set => SetProperty(ref _preferencesStatus, value);
    }

    public bool PreferencesStatusIsError
    {
        get => _preferencesStatusIsError;
        private set => SetProperty(ref _preferencesStatusIsError, value);
    }

    public async Task LoadAsync()
    {
        // Runs the three loads concurrently. A missing MCP section is replaced by an already
        // completed task, so WhenAll still has three tasks to wait on.
        await Task.WhenAll(
            LoadMemoryAsync(),
            LoadPreferencesAsync(),
            McpSettings?.RefreshAsync() ?? Task.CompletedTask);
    }

    public async Task LoadPreferencesAsync()
    {
        // A call made while a load or save is running is dropped, not queued.
        if (_preferencesBusy || _disposed) return;
        SetPreferencesBusy(true);
        // Cleared before the request so the toggle cannot be saved while the stored value is
        // unknown. It stays false if the read fails.
        PreferencesLoaded = false;
        SetPreferencesStatus("正在读取报名偏好……");
        try
        {
            UserPreferencesResponse response = await _client
                .GetPreferencesAsync(ActorId, _cancellation.Token);
            // If Dispose ran during the await, the reply is ignored rather than written into a
            // disposed view model.
            if (_disposed) return;
            AutoApproveApplications = response.AutoApproveApplications;
            PreferencesLoaded = true;
            SetPreferencesStatus("报名偏好已读取。修改后保存生效。");
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (
            ex is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException)
        {
            // Cancellation that did not come from Dispose, such as a client-side timeout, ends up
            // here and is reported as a timeout.
            HandlePreferencesError(ex, "读取报名偏好失败，请重新读取");
        }
        finally { SetPreferencesBusy(false); }
    }

    private async Task SavePreferencesAsync()
    {
        // Requires a successful load, so a save can never send a value that was never read from
        // the server.
        if (!CanEditPreferences) return;
        SetPreferencesBusy(true);
        SetPreferencesStatus("正在保存报名偏好……");
        try
        {
            UserPreferencesResponse response = await _client.UpdatePreferencesAsync(
                ActorId,
                AutoApproveApplications,
                "desktop-preferences-" + Guid.NewGuid().ToString("N"),
                _cancellation.Token);
            if (_disposed) return;
            // The toggle is reset to the value the server returned, so the screen shows what was
            // actually stored.
            AutoApproveApplications = response.AutoApproveApplications;
            SetPreferencesStatus("报名偏好已保存。");
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (
            ex is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException)
        {
            HandlePreferencesError(ex, "保存报名偏好失败，请重试");
        }
        finally { SetPreferencesBusy(false); }
    }

    /// <summary>
    /// The only place the busy flag changes. It raises CanEditPreferences and both commands'
    /// can-execute so bound controls update together.
    /// </summary>
    private void SetPreferencesBusy(bool busy)
    {
        _preferencesBusy = busy;
        OnPropertyChanged(nameof(CanEditPreferences));
        ReloadPreferencesCommand.RaiseCanExecuteChanged();
        SavePreferencesCommand.RaiseCanExecuteChanged();
    }

    private void SetPreferencesStatus(string text, bool error = false)
    {
        PreferencesStatus = text;
        PreferencesStatusIsError = error;
    }

    private void HandlePreferencesError(Exception exception, string message)
    {
        if (_disposed) return;
        // An expired session is handed to the navigator and no status text is written.
        if (exception is MilanorApiException { IsUnauthorized: true })
        {
            _navigator.SessionExpired();
            return;
        }

        string reason = exception switch
        {
            OperationCanceledException => "请求超时。",
            JsonException => "服务返回的报名偏好格式不正确。",
            _ => exception.Message
        };
        // The result has the form message, full-width colon, reason. A JsonException during load,
        // for example, joins the load message to the format-error reason.
        SetPreferencesStatus(message + "：" + reason, true);
    }

    private async Task TestConnectionAsync()
    {
        try
        {
            // A throwaway client built from the address currently typed, not the saved one. The
            // using statement disposes it after the health check.
            using var candidate = new MilanorApiClient(ApiBaseUrl, null);
            var health = await candidate.GetHealthAsync(_cancellation.Token);
            // Falls back to a fixed name when the health reply has no Service value.
            if (!_disposed) SetStatus("连接正常：" + (health.Service ?? "共工") + " · " + health.Status, success: true);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (ex is MilanorApiException or HttpRequestException or OperationCanceledException or UriFormatException or ArgumentException)
        {
            if (!_disposed) SetStatus("连接失败：" + ex.Message, error: true);
        }
    }

    public bool CanEditMemory => _memoryLoaded && !_memoryBusy && !_disposed;
    public bool MemoryEnabled { get => _memoryEnabled; set => SetProperty(ref _memoryEnabled, value); }
    public bool MemoryAutoLearn { get => _memoryAutoLearn; set => SetProperty(ref _memoryAutoLearn, value); }
    public string Skills { get => _skills; set => SetProperty(ref _skills, value); }
    public string ServiceArea { get => _serviceArea; set => SetProperty(ref _serviceArea, value); }
    public string Availability { get => _availability; set => SetProperty(ref _availability, value); }
    public string WorkPreference { get => _workPreference; set => SetProperty(ref _workPreference, value); }
    public string CommonRequirement { get => _commonRequirement; set => SetProperty(ref _commonRequirement, value); }
    public string MemoryStatus { get => _memoryStatus; private set => SetProperty(ref _memoryStatus, value); }
    public bool MemoryStatusIsError { get => _memoryStatusIsError; private set => SetProperty(ref _memoryStatusIsError, value); }

    public async Task LoadMemoryAsync()
    {
        if (_memoryBusy || _disposed) return;
        // Cleared before SetMemoryBusy so the CanEditMemory notification raised there already
        // reflects both changes.
        _memoryLoaded = false;
        SetMemoryBusy(true);
        SetMemoryStatus("正在读取云端业务记忆……");
        try
        {
            UserBusinessMemoryResponse response = await _client.GetBusinessMemoryAsync(_cancellation.Token);
            if (_disposed) return;
            ApplyMemory(response);
            SetMemoryStatus("已读取云端业务记忆。每行一条，修改后请保存。");
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException)
        {
            HandleMemoryError(ex, loading: true);
        }
        finally { SetMemoryBusy(false); }
    }

    private async Task SaveMemoryAsync(bool clear)
    {
        // The snapshot is required because the save must carry the revision it was based on.
        if (!CanEditMemory || _memory is null) return;
        List<BusinessMemoryInput> items = clear ? [] : ReadMemoryInputs();
        // The limits are checked locally after splitting, trimming and removing duplicates. For
        // example, 33 distinct non-empty lines across all fields are rejected without a request.
        // Length counts UTF-16 characters.
        if (items.Count > 32 || items.Any(item => item.Content.Length > 160))
        {
            SetMemoryStatus("最多保存 32 条记忆，每条不超过 160 个字符。", error: true);
            return;
        }

        SetMemoryBusy(true);
        SetMemoryStatus(clear ? "正在清空云端业务记忆……" : "正在保存云端业务记忆……");
        try
        {
            UserBusinessMemoryResponse response = await _client.UpdateBusinessMemoryAsync(new UpdateUserBusinessMemoryRequest(
                MemoryEnabled, !clear && MemoryAutoLearn, items, _memory.Revision), _cancellation.Token);
            if (_disposed) return;
            // Replaces every field with the server's version and stores the new revision for the
            // next save.
            ApplyMemory(response);
            SetMemoryStatus(clear ? "已清空云端业务记忆，并关闭自动积累。你可以随时重新开启。" : "已保存，其他设备下次使用时会读取这些业务记忆。");
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException)
        {
            HandleMemoryError(ex, loading: false);
        }
        finally { SetMemoryBusy(false); }
    }

    /// <summary>
    /// Splits each of the five fields into lines, trims them, drops empty ones and removes exact
    /// duplicates within the same field. For example, Skills "a\r\n\r\n a \nb" yields "a" and "b".
    /// </summary>
    private List<BusinessMemoryInput> ReadMemoryInputs()
    {
        var result = new List<BusinessMemoryInput>();
        (string Category, string Text)[] values =
        [
            ("skills", Skills), ("service_area", ServiceArea), ("availability", Availability),
            ("work_preference", WorkPreference), ("common_requirement", CommonRequirement)
        ];
        foreach ((string category, string text) in values)
        {
            foreach (string content in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal))
            {
                // An id is reused only when the snapshot has an item with the same category and
                // the exact same text. An edited line is sent with a null id.
                Guid? id = _memory?.Items.FirstOrDefault(item => item.Category == category && item.Content == content)?.Id;
                result.Add(new BusinessMemoryInput(category, content, id));
            }
        }
        return result;
    }

    private void ApplyMemory(UserBusinessMemoryResponse memory)
    {
        // Joins one category's items in server order with the platform newline. This is the layout
        // ReadMemoryInputs splits again on save.
        string Read(string category) => string.Join(Environment.NewLine, memory.Items.Where(item => item.Category == category).Select(item => item.Content));
        _memory = memory;
        // No CanEditMemory notification is raised here. The caller's finally block calls
        // SetMemoryBusy(false), which raises it.
        _memoryLoaded = true;
        MemoryEnabled = memory.Enabled;
        MemoryAutoLearn = memory.AutoLearn;
        Skills = Read("skills"); ServiceArea = Read("service_area"); Availability = Read("availability");
        WorkPreference = Read("work_preference"); CommonRequirement = Read("common_requirement");
    }

    private void HandleMemoryError(Exception exception, bool loading)
    {
        if (_disposed) return;
        if (exception is MilanorApiException { IsUnauthorized: true })
        {
            _navigator.SessionExpired();
            return;
        }
        // A 409 means the stored revision no longer matches, so editing is locked until a reload
        // picks up the newer data.
        if (exception is MilanorApiException { StatusCode: 409 })
        {
            _memoryLoaded = false;
            SetMemoryStatus("云端记忆已在其他设备更新。请先重新加载，再修改保存。", error: true);
            return;
        }
        string message = exception switch
        {
            OperationCanceledException => "请求超时，请稍后再试。",
            JsonException => "服务返回的业务记忆格式不正确，请稍后再试。",
            _ => exception.Message
        };
        // The loading flag picks the prefix: a failed load asks for a reload before saving, and a
        // failed save just reports the failure.
        SetMemoryStatus(loading ? "读取失败，请重新加载后再保存：" + message : "保存失败：" + message, error: true);
    }

    private void SetMemoryBusy(bool busy)
    {
        _memoryBusy = busy;
        OnPropertyChanged(nameof(CanEditMemory));
        // All three memory commands are refreshed because each of their can-execute checks reads
        // the busy flag.
        ReloadMemoryCommand.RaiseCanExecuteChanged(); SaveMemoryCommand.RaiseCanExecuteChanged(); ClearMemoryCommand.RaiseCanExecuteChanged();
    }

    private void SetMemoryStatus(string text, bool error = false)
    {
        MemoryStatus = text; MemoryStatusIsError = error;
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            SetStatus("请填写共工服务地址。", error: true);
            return;
        }
        // Requires an absolute http or https address. A relative path fails TryCreate, and an
        // absolute address with another scheme, such as ftp, is rejected.
        if (!Uri.TryCreate(ApiBaseUrl.Trim(), UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
        {
            SetStatus("服务地址需要是完整的 http 或 https 地址。", error: true);
            return;
        }
        // The trimmed text is passed on. Exceptions from the callback are not caught here.
        await _saveServiceAddress(ApiBaseUrl.Trim());
    }

    /// <summary>
    /// Both flags are independent. Passing neither gives neutral text, and passing both sets both.
    /// </summary>
    public void ReportStatus(string text, bool error = false, bool success = false)
    {
        StatusText = text;
        StatusIsError = error;
        StatusIsSuccess = success;
    }

    private void SetStatus(string text, bool error = false, bool success = false)
        => ReportStatus(text, error, success);

    /// <summary>
    /// Repeated calls do nothing. The flag is set before Cancel so that code resuming from a
    /// cancelled request already sees _disposed. McpSettings is not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
