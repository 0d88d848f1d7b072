/*
 * Keeps the desktop's view of a local agent host current: a two-second dispatcher timer calls
 * RefreshAsync, which reloads pending operations, uncertain operations and runs in that order and,
 * at most every 30 seconds, checks the API's health. Pending operations are merged into the shown
 * list rather than rebuilt, so a selection survives a refresh. The approvalRequest and runRequest
 * counters let any later request make an earlier fetch's result stale. The locatingApproval and
 * locatingRun flags stop timer refreshes from overriding a targeted lookup. Approve, Deny,
 * Reconcile and Cancel call the host and then refresh the affected list. Dispose stops the timer
 * and cancels the shared token, and every awaited step checks that token before touching state.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using BraneRen.Milanor.Agent;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.DaemonAdapter;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class LocalRuntimeViewModel : ObservableObject, IDisposable
{
    private readonly DesktopLocalHost host;
    private readonly MilanorApiClient api;
    private readonly DispatcherTimer refreshTimer;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Tool name to description, filled once from the host's tool list; OperationTitle falls back
    /// to the raw tool name when a name is absent.
    /// </summary>
    private readonly Dictionary<string, string> toolDescriptions = new(StringComparer.Ordinal);
    private string status = "正在读取本地运行状态……";
    private string prompt = string.Empty;
    private LocalOperationSnapshot? selectedOperation;
    private LocalOperationSnapshot? selectedUncertainOperation;
    private LocalRunSnapshot? selectedRun;
    /// <summary>
    /// Set while RefreshAsync runs, so an overlapping timer tick returns at once instead of
    /// interleaving two refreshes.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set while ConfirmAsync awaits the host, so CanReviewSelection blocks a second Approve or
    /// Deny on the same operation.
    /// </summary>
    private bool reviewing;
    private bool locatingApproval;
    private bool locatingRun;
    /// <summary>
    /// Every pending-list fetch takes the next number, and its result is applied only if the number
    /// is still current. Example: a timer refresh takes 4, then ShowApprovalAsync takes 5; when
    /// fetch 4 returns, 4 != 5 and it is dropped.
    /// </summary>
    private long approvalRequest;
    private long runRequest;
    /// <summary>
    /// Shown by OperationSummary only when no operation is selected, so a lookup failure or a
    /// vanished operation stays visible.
    /// </summary>
    private string? approvalNotice;
    /// <summary>
    /// Its default value lies far in the past, so the first refresh performs the health check at
    /// once.
    /// </summary>
    private DateTimeOffset lastHealth;

    public ObservableCollection<LocalOperationSnapshot> Operations { get; } = [];
    public ObservableCollection<LocalOperationSnapshot> UncertainOperations { get; } = [];
    public ObservableCollection<LocalRunSnapshot> Runs { get; } = [];

    public LocalRuntimeViewModel(
        DesktopLocalHost host,
        MilanorApiClient api,
        string workspaceDirectory,
        Action openMcpSettings)
    {
        this.host = host;
        this.api = api;
        WorkspaceDirectory = workspaceDirectory;
        // Creates the workspace folder before any command can use it; an existing folder is left
        // unchanged.
        Directory.CreateDirectory(workspaceDirectory);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        StartCommand = new AsyncRelayCommand(StartAsync, () => !string.IsNullOrWhiteSpace(Prompt));
        // Approval also needs the arguments to be a JSON object. Deny does not, so a request with
        // malformed arguments can still be rejected, which is what OperationSummary tells the user
        // to do.
        ApproveCommand = new AsyncRelayCommand(() => ConfirmAsync(true),
                                               () => CanReviewSelection
                                                     && SelectedOperation!.Arguments.ValueKind == JsonValueKind.Object);
        DenyCommand = new AsyncRelayCommand(() => ConfirmAsync(false), () => CanReviewSelection);
        ReconcileCommand = new AsyncRelayCommand(ReconcileAsync, () => SelectedUncertainOperation is not null);
        // Only these three statuses allow cancelling; any other status, or no selection, disables
        // the command.
        CancelRunCommand = new AsyncRelayCommand(CancelAsync,
                                                 () => SelectedRun?.Status is "Queued" or "Running" or "AwaitingApproval");
        OpenMcpSettingsCommand = new RelayCommand(openMcpSettings);
        // Any failure from these commands becomes the status text. OpenMcpSettingsCommand is a
        // plain RelayCommand and is not included.
        foreach (var command in new[] { RefreshCommand, StartCommand, ApproveCommand, DenyCommand,
                                        ReconcileCommand, CancelRunCommand })
        {
            command.ExecutionFailed += (_, ex) => Status = ex.Message;
        }
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Runs on the UI thread. Only these exception types are shown as status, and any other
        // exception type escapes the handler.
        refreshTimer.Tick += async (_, _) =>
        {
            try { await RefreshAsync(); }
            catch (Exception error) when (error is LocalAccessException or HttpRequestException
                                          or IOException or OperationCanceledException)
            {
                // The next timer tick retries; stale local state is rejected if cancelled.
                if (!cancellation.IsCancellationRequested) { Status = error.Message; }
            }
        };
        refreshTimer.Start();
    }

    public string WorkspaceDirectory { get; }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public string Prompt
    {
        get => prompt;
        // StartCommand's availability depends on Prompt, so it must be re-evaluated on every
        // change.
        set { if (SetProperty(ref prompt, value)) { StartCommand.RaiseCanExecuteChanged(); } }
    }

    public bool HasPendingOperations => Operations.Count > 0;
    public bool CanSelectApproval => !locatingApproval;
    public bool HasUncertainOperations => UncertainOperations.Count > 0;
    public bool HasRuns => Runs.Count > 0;
    public string PendingLabel => $"待确认操作 · {Operations.Count}";
    public string OperationTitle => SelectedOperation is not null
        ? toolDescriptions.GetValueOrDefault(SelectedOperation.ToolName, SelectedOperation.ToolName)
        : HasPendingOperations ? "请选择要审阅的操作" : "暂无待确认操作";
    public string OperationSummary
    {
        get
        {
            if (SelectedOperation is not null)
            {
                // Non-object arguments yield a warning line. Otherwise each property becomes one
                // line of label and value. Example: {"path":"a.txt","count":3} gives the
                // workspace-file label with a.txt, then count:3, because unknown names pass
                // through unchanged and numbers show as raw JSON.
                return SelectedOperation.Arguments.ValueKind != JsonValueKind.Object
                    ? "请求参数格式无效，请拒绝此操作。"
                    : string.Join(Environment.NewLine,
                                  SelectedOperation.Arguments.EnumerateObject()
                                      .Select(item => ArgumentLabel(item.Name) + "："
                                                      + DisplayArgument(item.Value)));
            }
            return approvalNotice ?? (HasPendingOperations
                ? "从待确认列表选择一项，核对参数后再批准或拒绝。"
                : "本地 Agent 和外部 AI 请求执行写操作时，会在这里等待你的审阅。");
        }
    }
    public string OperationDetails
        => SelectedOperation is null ? string.Empty
        : JsonSerializer.Serialize(SelectedOperation.Arguments, new JsonSerializerOptions { WriteIndented = true });
    public string RunSummary => SelectedRun is null ? "运行结果将在这里显示。"
        : RunStatus(SelectedRun.Status) + "\n" + SelectedRun.Output;
    public string RunEvents => SelectedRun is null ? string.Empty
        : string.Join(Environment.NewLine,
                      SelectedRun.Events.Select(item => $"{item.Sequence} {item.Kind}: {item.Text}"));

    public LocalOperationSnapshot? SelectedOperation
    {
        get => selectedOperation;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change.
            if (!SetProperty(ref selectedOperation, value)) { return; }
            NotifyApprovalDetails();
        }
    }

    public LocalRunSnapshot? SelectedRun
    {
        get => selectedRun;
        set
        {
            if (!SetProperty(ref selectedRun, value)) { return; }
            OnPropertyChanged(nameof(RunSummary));
            OnPropertyChanged(nameof(RunEvents));
            CancelRunCommand.RaiseCanExecuteChanged();
        }
    }
    public LocalOperationSnapshot? SelectedUncertainOperation
    {
        get => selectedUncertainOperation;
        set { if (SetProperty(ref selectedUncertainOperation, value)) { ReconcileCommand.RaiseCanExecuteChanged(); } }
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand ApproveCommand { get; }
    public async Task ShowApprovalAsync(string operationId)
    {
        if (cancellation.IsCancellationRequested) { return; }
        // Taking a new number makes any pending-list fetch already in flight stale, so it cannot
        // reselect its own captured operation.
        var request = ++approvalRequest;
        locatingApproval = true;
        // Clearing the selection and setting locatingApproval disables Approve and Deny while the
        // search runs, so no action can hit a request the user is not viewing.
        SelectedOperation = null;
        approvalNotice = "正在查找该待确认操作……";
        OnPropertyChanged(nameof(CanSelectApproval));
        NotifyApprovalDetails();
        // Passing the request number lets this fetch bypass the locating guard and be judged
        // against this lookup's own number.
        try { await RefreshPendingOperationsAsync(cancellation.Token, operationId, request); }
        catch (Exception error) when (error is LocalAccessException or OperationCanceledException)
        {
            if (!cancellation.IsCancellationRequested && request == approvalRequest)
            {
                approvalNotice = error.Message;
            }
        }
        finally
        {
            // Only the newest lookup releases the flag. An older lookup that finishes late leaves
            // it to the newer one, which is still searching.
            if (!cancellation.IsCancellationRequested && request == approvalRequest)
            {
                locatingApproval = false;
                OnPropertyChanged(nameof(CanSelectApproval));
                NotifyApprovalDetails();
            }
        }
    }
    public AsyncRelayCommand DenyCommand { get; }
    public AsyncRelayCommand ReconcileCommand { get; }
    public AsyncRelayCommand CancelRunCommand { get; }
    public RelayCommand OpenMcpSettingsCommand { get; }

    public void ReportFileStatus(string message) => Status = message;

    // Approve/Deny act on the operation the user is viewing. Keying on the
    // list's selection instead let an async refresh re-target the action to a
    // different, unreviewed request — so block that mid-flight.
    private bool CanReviewSelection
        => !locatingApproval && !reviewing && SelectedOperation is { } selection
           && Operations.Contains(selection);

    private void NotifyApprovalDetails()
    {
        OnPropertyChanged(nameof(OperationTitle));
        OnPropertyChanged(nameof(OperationSummary));
        OnPropertyChanged(nameof(OperationDetails));
        ApproveCommand.RaiseCanExecuteChanged();
        DenyCommand.RaiseCanExecuteChanged();
    }

    private async Task RefreshPendingOperationsAsync(CancellationToken token, string? requestedId = null,
                                                     long? request = null)
    {
        // An automatic timer refresh must not completely replace the
        // deliberately selected approval request being searched above.
        if (request is null && locatingApproval) { return; }
        // Capture before awaiting this refresh. The catalog request can take
        // time; selecting a different approval afterwards must make this older
        // pending list stale instead of reselecting its captured operation.
        var selectionRequest = request ?? ++approvalRequest;
        // The catalog is fetched only while the dictionary is empty, so a host that returns no
        // tools is asked again on every refresh.
        if (toolDescriptions.Count == 0)
        {
            foreach (var tool in await host.ListToolsAsync(null, token))
            {
                toolDescriptions[tool.Name] = tool.Description;
            }
        }
        var operations = await host.ListPendingOperationsAsync(token);
        if (token.IsCancellationRequested || selectionRequest != approvalRequest) { return; }
        var selectedId = requestedId ?? SelectedOperation?.Id;
        var pendingIds = operations.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // Merges instead of rebuilding: items no longer pending are removed and new ids are
        // appended, while already shown items are kept as they are. CanReviewSelection therefore
        // still finds the selected item in the list.
        foreach (var stale in Operations.Where(item => !pendingIds.Contains(item.Id)).ToArray()) { Operations.Remove(stale); }
        var displayedIds = Operations.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var operation in operations.Where(item => !displayedIds.Contains(item.Id))) { Operations.Add(operation); }
        // Reselects by id. If the id is gone, the selection becomes null and Approve and Deny
        // disable.
        SelectedOperation = Operations.FirstOrDefault(item => item.Id == selectedId);
        // A targeted lookup always replaces the notice, clearing it on success. A plain refresh
        // only sets a notice when an existing selection disappeared.
        if (requestedId is not null)
        {
            approvalNotice = SelectedOperation is null ? "该操作已不在待确认列表，请选择要审阅的操作。" : null;
        }
        else if (selectedId is not null && SelectedOperation is null)
        {
            approvalNotice = "所选操作已不在待确认列表，请重新选择。";
        }
        OnPropertyChanged(nameof(HasPendingOperations));
        OnPropertyChanged(nameof(PendingLabel));
        NotifyApprovalDetails();
    }

    public async Task RefreshAsync()
    {
        if (refreshing || cancellation.IsCancellationRequested) { return; }
        refreshing = true;
        try
        {
            var token = cancellation.Token;
            // Pending operations come first; if that step throws, the uncertain operations and
            // runs are not refreshed this tick.
            await RefreshPendingOperationsAsync(token);

            var uncertainId = SelectedUncertainOperation?.Id;
            var uncertain = await host.ListUncertainOperationsAsync(token);
            if (token.IsCancellationRequested) { return; }
            // The uncertain list is rebuilt in full. The selection is kept by id, or else falls to
            // the first item, so Reconcile is enabled whenever the list has any entry.
            UncertainOperations.Clear();
            foreach (var operation in uncertain) { UncertainOperations.Add(operation); }
            SelectedUncertainOperation = UncertainOperations.FirstOrDefault(item => item.Id == uncertainId)
                                         ?? UncertainOperations.FirstOrDefault();
            OnPropertyChanged(nameof(HasUncertainOperations));

            await RefreshRunsAsync(token);
            if (token.IsCancellationRequested) { return; }
            // Health is checked at most every 30 seconds. lastHealth is updated even when the API
            // call fails, but not when an exception of another type escapes.
            if (DateTimeOffset.UtcNow - lastHealth > TimeSpan.FromSeconds(30))
            {
                try
                {
                    await api.GetHealthAsync(token);
                    var profile = await api.GetInferenceProfileAsync(token);
                    if (!token.IsCancellationRequested)
                    {
                        Status = "本地 Agent 已就绪 · 模型" + (profile.Server.IsConfigured ? "已配置" : "未配置");
                    }
                }
                // A local Agent can run without the optional API account. Keep
                // local chat/approval usable and show the account status plainly.
                catch (Exception error) when (error is HttpRequestException or MilanorApiException)
                {
                    if (!token.IsCancellationRequested)
                    {
                        Status = "本地 Agent 已就绪 · 业务连接：" + error.Message;
                    }
                }
                lastHealth = DateTimeOffset.UtcNow;
            }
        }
        finally { refreshing = false; }
    }
    private async Task RefreshRunsAsync(CancellationToken token, string? requestedRunId = null)
    {
        // A notification-targeted lookup owns this refresh; an unrelated timer
        // tick must not recapture or replace the list while it is locating.
        if (locatingRun) { return; }
        // Only a lookup for a specific run takes the guard. A plain refresh leaves it false, so it
        // never blocks the next tick.
        locatingRun = requestedRunId is not null;
        try
        {
            // Each fetch takes a new number; a fetch that returns after a newer one has started is
            // discarded.
            var request = ++runRequest;
            var runs = await host.ListRunsAsync(token);
            if (token.IsCancellationRequested || request != runRequest) { return; }
            var selectedId = requestedRunId ?? SelectedRun?.Id;
            Runs.Clear();
            foreach (var run in runs) { Runs.Add(run); }
            // Without a previous selection the first run is chosen. A remembered id that is
            // missing from the new list leaves nothing selected.
            SelectedRun = selectedId is null ? Runs.FirstOrDefault()
                                             : Runs.FirstOrDefault(run => run.Id == selectedId);
            OnPropertyChanged(nameof(HasRuns));
        }
        finally
        {
            // Only the targeted lookup owns the guard; an ordinary refresh
            // is already skipped while one holds it.
            if (requestedRunId is not null) { locatingRun = false; }
        }
    }

    private async Task StartAsync()
    {
        if (string.IsNullOrWhiteSpace(Prompt)) { return; }
        var token = cancellation.Token;
        // Both generated ids are GUIDs in "N" format, 32 hex digits without hyphens, so every
        // start sends fresh values.
        var run = await host.StartRunAsync(new LocalRunRequest(
            Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Prompt, 12000, 6, null), null, token);
        if (token.IsCancellationRequested) { return; }
        // Passing the new run's id selects that run in the refreshed list, even if a timer refresh
        // is under way.
        await RefreshRunsAsync(token, run.Id);
        if (!token.IsCancellationRequested)
        {
            Status = "本地处理已开始，需要你批准的操作会显示在待确认区域。";
        }
    }

    private async Task ConfirmAsync(bool approve)
    {
        // Rechecked here because state may have changed since the button was enabled; the
        // operation is captured so later selection changes cannot re-target it.
        if (!CanReviewSelection || SelectedOperation is not { } operation) { return; }
        reviewing = true;
        ApproveCommand.RaiseCanExecuteChanged();
        DenyCommand.RaiseCanExecuteChanged();
        try
        {
            var token = cancellation.Token;
            await host.ConfirmOperationAsync(operation.Id, approve, token);
            if (token.IsCancellationRequested) { return; }
            // Clearing the selection first makes the following refresh see no previous id, so it
            // does not post the "no longer pending" notice for the operation just handled.
            if (SelectedOperation?.Id == operation.Id) { SelectedOperation = null; }
            // With no request number this takes a fresh approvalRequest. It returns early if a
            // lookup began during the confirm.
            await RefreshPendingOperationsAsync(token);
            if (token.IsCancellationRequested) { return; }
            Status = approve
                ? "操作已批准，执行结果已记录。外部 AI 可用原操作编号读取回执。"
                : "已拒绝这项操作。";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a failed confirm cannot leave
            // both buttons disabled.
            reviewing = false;
            ApproveCommand.RaiseCanExecuteChanged();
            DenyCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task CancelAsync()
    {
        if (SelectedRun is not { } run) { return; }
        var token = cancellation.Token;
        await host.CancelRunAsync(run.Id, null, token);
        // The runs list is refreshed while keeping the selection, so the cancelled run's new
        // status shows.
        if (!token.IsCancellationRequested) { await RefreshRunsAsync(token); }
    }

    private async Task ReconcileAsync()
    {
        if (SelectedUncertainOperation is not { } operation) { return; }
        var receipt = await host.ReconcileOperationAsync(operation.Id, cancellation.Token);
        // RefreshAsync returns immediately if a refresh is already running, in which case the
        // lists update on a later tick. The status set below then replaces whatever the refresh
        // wrote.
        await RefreshAsync();
        Status = receipt is null
            ? "暂时没有已提交的服务端回执。请检查任务或本地成果。"
            : $"已核对云端回执 · {receipt.Operation} · {receipt.TaskId?.ToString() ?? "无任务编号"}"
              + (receipt.ArtifactId is null ? "" : " · 材料 " + receipt.ArtifactId);
    }

    /// <summary>
    /// Maps known run statuses to display text; an unknown status is shown as it is.
    /// </summary>
    private static string RunStatus(string value) => value switch
    {
        "Queued" => "等待处理",
        "Running" => "正在处理",
        "AwaitingApproval" => "等待你的批准",
        "Completed" => "处理完成",
        "Failed" => "处理失败",
        "Cancelled" => "已取消",
        "Interrupted" => "已中断",
        _ => value
    };

    /// <summary>
    /// Known argument names get a display label; any other name is shown unchanged.
    /// </summary>
    private static string ArgumentLabel(string name) => name switch
    {
        "taskId" => "任务",
        "assignmentId" => "接取单",
        "submissionNumber" => "提交版本",
        "expectedRevision" => "任务修订",
        "path" => "工作区文件",
        "content" => "内容",
        "title" => "标题",
        "description" => "需求说明",
        "reason" => "原因",
        "rewardAmount" => "奖励金额",
        "rewardCurrency" => "币种",
        "completedQuantity" => "交付数量",
        "draft" => "发布草案",
        "artifacts" => "交付材料",
        "confirmationHash" => "确认凭据",
        _ => name
    };

    private static string DisplayArgument(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();

    public void Dispose()
    {
        // The timer is stopped before cancelling, so no new tick starts. Work already awaiting
        // sees the cancelled token and skips updating state.
        refreshTimer.Stop();
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
