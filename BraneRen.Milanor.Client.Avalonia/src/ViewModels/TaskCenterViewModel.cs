/*
 * Builds the view models behind a task workbench. TaskCenterViewModel loads two lists: the actor's
 * own tasks, fetched whole and filtered locally by MineFilter, and a pageable list of tasks open
 * to the actor. An empty query sends the available search to the API client; any other query goes
 * to the local desktop assistant. Each task becomes a TaskCardViewModel whose text and action
 * flags are computed once in its constructor from the task and a TaskCardContext. A generation
 * counter drops responses from superseded loads, Dispose cancels the shared token, and
 * unauthorized errors go to the navigator's SessionExpired.
 */
using System.Collections.ObjectModel;
using BraneRen.Milanor.Client.Avalonia.Services;
using System.Net.Http;
using System.Text.Json;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// Per-card settings beyond the task itself. Each action delegate is optional, and a null delegate
/// turns the matching Has… flag off on the card.
/// </summary>
public sealed class TaskCardContext
{
    public required string ActorId { get; init; }
    public Action<Guid>? OpenDetail { get; init; }
    public Func<TaskResponse, string, Task>? SubmitDelivery { get; init; }
    public Func<TaskResponse, Task>? Accept { get; init; }
    public Func<TaskResponse, Task>? Claim { get; init; }
    public TaskSearchMatch? Match { get; init; }
    public string ClaimText { get; init; } = "查看详情并接取";
    public bool ShowTaskId { get; init; }
}

/// <summary>
/// Display state for one task card. Everything except DeliveryText is fixed at construction, so a
/// changed task needs a new card instance.
/// </summary>
public sealed class TaskCardViewModel : ObservableObject
{
    private string _deliveryText = string.Empty;

    public TaskCardViewModel(TaskResponse task, TaskCardContext context)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(context);
        Id = task.Id;
        Title = task.Title;
        Description = task.Description;
        StatusText = Display.Status(task.Status);
        // Only Accepted or Closed gives the green pill and only Published the warm one, so any
        // other status leaves both false.
        IsGreenPill = task.Status is "Accepted" or "Closed";
        IsWarmPill = task.Status == "Published";
        TaskIdText = task.Id.ToString();
        ShowTaskId = context.ShowTaskId;
        // The `is > 0` pattern is false for zero or negative amounts, so such a reward shows no
        // text and HasReward is false.
        RewardText = task.RewardAmount is > 0
            ? $"奖励金：{Display.Money(task.RewardAmount, task.RewardCurrency)} · {Display.RewardStatus(task.RewardStatus)}"
            : string.Empty;
        HasReward = task.RewardAmount is > 0;
        // Only assignments in an active or delivered status count, and a supplier with several
        // such assignments is listed once, in order of first appearance.
        var suppliers = task.Assignments
            .Where(assignment => assignment.Status is "Claimed" or "EngagementConfirmed" or "Submitted" or "PreChecked" or "Accepted")
            .Select(assignment => assignment.SupplierId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        AssigneeText = suppliers.Length == 0
            ? string.Empty
            : "接取者：" + string.Join("、", suppliers.Select(Display.Actor));
        HasAssignee = suppliers.Length > 0;
        PublishedText = "发布时间：" + Display.Date(task.PublishedAt);
        // Only non-empty reason and gap lists produce a line. For example, reasons [A, B] and no
        // gaps give the single line "符合：A、B".
        var reasons = context.Match?.Reasons is { Count: > 0 } items ? "符合：" + string.Join("、", items) : string.Empty;
        var gaps = context.Match?.Gaps is { Count: > 0 } missing ? "还需确认：" + string.Join("、", missing) : string.Empty;
        MatchNote = string.Join(Environment.NewLine, new[] { reasons, gaps }.Where(line => !string.IsNullOrWhiteSpace(line)));
        HasMatchNote = !string.IsNullOrWhiteSpace(MatchNote);
        // Any assignment counts here, whatever its status, so a supplier whose assignment is in
        // another status is still treated as assigned and cannot claim.
        var isAssigned = task.Assignments.Any(assignment =>
            string.Equals(assignment.SupplierId, context.ActorId, StringComparison.Ordinal));
        var isRequester = string.Equals(task.RequesterId, context.ActorId, StringComparison.Ordinal);
        OpenDetailCommand = new(() => context.OpenDetail?.Invoke(task.Id));
        // The delivery form needs the actor's own assignment to still be Claimed or
        // EngagementConfirmed, plus a SubmitDelivery delegate.
        HasDeliveryForm = isAssigned && task.Assignments.Any(assignment =>
            string.Equals(assignment.SupplierId, context.ActorId, StringComparison.Ordinal) &&
            assignment.Status is "Claimed" or "EngagementConfirmed") &&
            context.SubmitDelivery is not null;
        // DeliveryText is read when the command runs, not when the card is built, so it sends
        // whatever the bound text box holds at that moment.
        SubmitDeliveryCommand = new(async () =>
        {
            if (context.SubmitDelivery is not null)
                await context.SubmitDelivery(task, DeliveryText);
        });
        // Accept shows only to the requester, and only once some assignment is Submitted or
        // PreChecked.
        HasAcceptAction = isRequester &&
            task.Assignments.Any(assignment => assignment.Status is "Submitted" or "PreChecked") &&
            context.Accept is not null;
        AcceptCommand = new(async () =>
        {
            if (context.Accept is not null) await context.Accept(task);
        });
        // Claim is hidden from the requester and from anyone already assigned, and appears only
        // while the task is VersionConfirmed or InProgress.
        HasClaimAction = context.Claim is not null &&
            !isRequester && !isAssigned && task.Status is "VersionConfirmed" or "InProgress";
        ClaimText = context.ClaimText;
        ClaimCommand = new(async () =>
        {
            if (context.Claim is not null) await context.Claim(task);
        });
    }

    public Guid Id { get; }
    public string Title { get; }
    public string Description { get; }
    public string StatusText { get; }
    public bool IsGreenPill { get; }
    public bool IsWarmPill { get; }
    public string TaskIdText { get; }
    public bool ShowTaskId { get; }
    public string RewardText { get; }
    public bool HasReward { get; }
    public string AssigneeText { get; }
    public bool HasAssignee { get; }
    public string PublishedText { get; }
    public string MatchNote { get; }
    public bool HasMatchNote { get; }
    public bool HasDeliveryForm { get; }
    public string DeliveryText { get => _deliveryText; set => SetProperty(ref _deliveryText, value); }
    public bool HasAcceptAction { get; }
    public bool HasClaimAction { get; }
    public string ClaimText { get; }
    public RelayCommand OpenDetailCommand { get; }
    public AsyncRelayCommand SubmitDeliveryCommand { get; }
    public AsyncRelayCommand AcceptCommand { get; }
    public AsyncRelayCommand ClaimCommand { get; }
}

public sealed class TaskCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// A shared empty-filter criteria object. It serves the first unfiltered page and the fallback
    /// continuation criteria for empty queries.
    /// </summary>
    private static readonly SupplierSearchCriteria UnfilteredCriteria = new(
        string.Empty,
        null,
        null,
        new Dictionary<string, JsonElement>(),
        []);

    private readonly MilanorApiClient _client;
    private readonly LocalDesktopAssistant _local;
    /// <summary>
    /// The last full fetch of the actor's tasks. MineFilter changes re-render from this list
    /// without a network call.
    /// </summary>
    private IReadOnlyList<TaskResponse> _allMine = Array.Empty<TaskResponse>();
    private string _mineFilter = "全部";
    /// <summary>
    /// A null cursor means no further page, which drives HasMore and LoadMoreCommand's can-execute.
    /// </summary>
    private string? _nextCursor;
    /// <summary>
    /// A null value here makes LoadMoreAsync return without loading.
    /// </summary>
    private SupplierSearchCriteria? _continuationCriteria;
    /// <summary>
    /// The query of the latest available load. Refresh and load-more reuse it to choose between the
    /// API and the local assistant.
    /// </summary>
    private string _lastQuery = "";
    /// <summary>
    /// Each new available load increments this value. A response applies only if the value has not
    /// changed since its request started.
    /// </summary>
    private long _availableGeneration;

    public IReadOnlyList<string> MineFilters { get; } =
        ["全部", "我发布的", "我接取的"];

    public string MineFilter
    {
        get => _mineFilter;
        set
        {
            // Changing the filter rebuilds MyTasks from _allMine right away.
            if (SetProperty(ref _mineFilter, value))
                RenderMine();
        }
    }

    public bool HasMore => _nextCursor is not null;
    public AsyncRelayCommand LoadMoreCommand { get; }
    private readonly CancellationTokenSource _cancellation = new();
    private readonly string _actorId;
    private readonly IMilanorNavigator _navigator;
    private bool _refreshingMine;
    private bool _disposed;
    private string _searchQuery = string.Empty;
    private string _statusText = string.Empty;
    private bool _statusIsError;
    private bool _statusIsSuccess;
    private bool _hasMyTasks;
    private bool _hasAvailableTasks;
    private string _myTasksEmptyText = "正在加载……";
    private string _availableTasksEmptyText = "正在加载……";

    public ObservableCollection<TaskCardViewModel> MyTasks { get; } = new();
    public ObservableCollection<TaskCardViewModel> AvailableTasks { get; } = new();

    public TaskCenterViewModel(MilanorApiClient client, string actorId, IMilanorNavigator navigator, LocalDesktopAssistant? local = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _actorId = actorId ?? throw new ArgumentNullException(nameof(actorId));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        // Without an injected assistant, one is created with a per-actor folder under the temp
        // path. Colons in the actor id are replaced by underscores in the folder name.
        _local = local ?? new LocalDesktopAssistant(
            client,
            Path.Combine(Path.GetTempPath(), "milanor-desktop-drafts", actorId.Replace(':', '_')));
        // The command can execute only while a cursor exists. SetCursor raises CanExecuteChanged
        // so the button follows.
        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync, () => HasMore);
        MyTasks.CollectionChanged += (_, _) => { HasMyTasks = MyTasks.Count > 0; OnPropertyChanged(nameof(HasMyTasks)); };
        AvailableTasks.CollectionChanged += (_, _) => { HasAvailableTasks = AvailableTasks.Count > 0; OnPropertyChanged(nameof(HasAvailableTasks)); };
        RefreshMineCommand = new(RefreshMineAsync);
        RefreshAvailableCommand = new(RefreshAvailableAsync);
        SearchCommand = new(SearchAsync);
        OpenAssistantCommand = new(_navigator.OpenAssistant);
    }

    public string PageCaption => "桌面任务工作台";
    public string Title => "桌面任务工作台";
    public string Subtitle => "并行查看任务状态、交付进度和待处理事项。";
    public string OwnedTitle => "我的工作台";
    public string OwnedSubtitle => "发布与接取任务集中在这里。";
    public string ActorLabel => $"已登录：{Display.Actor(_actorId)}";
    public string SearchQuery { get => _searchQuery; set => SetProperty(ref _searchQuery, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool StatusIsError { get => _statusIsError; private set => SetProperty(ref _statusIsError, value); }
    public bool StatusIsSuccess { get => _statusIsSuccess; private set => SetProperty(ref _statusIsSuccess, value); }
    public bool HasMyTasks { get => _hasMyTasks; private set => SetProperty(ref _hasMyTasks, value); }
    public bool HasAvailableTasks { get => _hasAvailableTasks; private set => SetProperty(ref _hasAvailableTasks, value); }
    public string MyTasksEmptyText { get => _myTasksEmptyText; private set => SetProperty(ref _myTasksEmptyText, value); }
    public string AvailableTasksEmptyText { get => _availableTasksEmptyText; private set => SetProperty(ref _availableTasksEmptyText, value); }
    public AsyncRelayCommand RefreshMineCommand { get; }
    public AsyncRelayCommand RefreshAvailableCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand OpenAssistantCommand { get; }

    /// <summary>
    /// Both lists load at the same time. They share no fields, so neither waits on the other.
    /// </summary>
    public async Task LoadAsync()
    {
        await Task.WhenAll(RefreshMineAsync(), RefreshAvailableAsync());
    }

    /// <summary>
    /// All three values are set on every call, so an earlier error or success flag never carries
    /// over to a new message.
    /// </summary>
    private void SetStatus(string text, bool error = false, bool success = false)
    {
        StatusText = text;
        StatusIsError = error;
        StatusIsSuccess = success;
    }

    private async Task RefreshMineAsync()
    {
        // A refresh started while another is running returns at once. The flag is cleared in
        // finally, even on failure.
        if (_refreshingMine || _disposed) return;
        _refreshingMine = true;
        try
        {
            var tasks = await _client.ListMineAsync(_cancellation.Token);
            // The component may have been disposed while the request was pending, so results are
            // dropped then.
            if (_disposed) return;
            _allMine = tasks;
            RenderMine();
            MyTasksEmptyText = "当前身份还没有任务记录。";
            HasMyTasks = MyTasks.Count > 0;
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            if (_disposed) return;
            // An expired session is handed to the navigator, and the empty text stays unchanged.
            if (ex is MilanorApiException { IsUnauthorized: true })
            {
                _navigator.SessionExpired();
                return;
            }
            MyTasksEmptyText = "无法刷新我的任务，请重试。";
        }
        finally
        {
            _refreshingMine = false;
        }
    }

    private Task RefreshAvailableAsync()
    {
        // Refresh repeats the last query, so after a search it reloads the search results rather
        // than the unfiltered list.
        return LoadAvailableAsync(_lastQuery);
    }

    private Task SearchAsync()
    {
        // A whitespace-only query trims to empty and takes the unfiltered API path.
        return LoadAvailableAsync(SearchQuery.Trim());
    }

    private async Task LoadAvailableAsync(string query)
    {
        if (_disposed) return;
        // Example: search A takes generation 1 and search B takes 2. When A's response arrives, 1
        // ≠ 2, so it is discarded.
        var generation = ++_availableGeneration;
        _lastQuery = query;
        // Pagination state is reset before the request, so a load-more during the fetch finds no
        // cursor and returns.
        _continuationCriteria = null;
        SetCursor(null);
        AvailableTasks.Clear();
        AvailableTasksEmptyText = "正在加载……";
        SetStatus(string.Empty);
        try
        {
            TaskSearchResponse response;
            // The API handles unfiltered pages of 20 with no cursor. Text queries go to the local
            // assistant.
            if (query.Length == 0)
            {
                response = await _client.SearchTasksAsync(
                    new TaskSearchRequest("", 20, null, UnfilteredCriteria),
                    _cancellation.Token);
            }
            else
            {
                response = await _local.SearchAsync(query, _cancellation.Token);
            }
            if (!IsCurrentAvailable(generation)) return;
            // Empty queries fall back to the shared unfiltered criteria. A text query with no
            // returned criteria stays null, which disables paging.
            _continuationCriteria = response.ContinuationCriteria ??
                (query.Length == 0 ? UnfilteredCriteria : null);
            SetCursor(response.NextCursor);
            RenderAvailable(response.Items);
            // A success message appears only for a text search that found something. Unfiltered
            // loads leave the status empty.
            if (query.Length != 0 && AvailableTasks.Count > 0)
                SetStatus($"当前已找到 {AvailableTasks.Count} 个符合条件的任务。", success: true);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            if (!IsCurrentAvailable(generation)) return;
            // The empty text is blanked because the error now appears in the status line.
            AvailableTasksEmptyText = string.Empty;
            ReportAvailableError(ex, "无法加载可接取任务，请重试。");
        }
    }

    private void RenderAvailable(IEnumerable<TaskSearchMatch> items, bool append = false)
    {
        // Tasks the actor requested, or has any assignment on, are excluded, so this list shows
        // only other people's open tasks.
        var visible = items
            .Where(item => !string.Equals(item.Task.RequesterId, _actorId, StringComparison.Ordinal))
            .Where(item => !item.Task.Assignments.Any(assignment =>
                string.Equals(assignment.SupplierId, _actorId, StringComparison.Ordinal)))
            .ToList();
        if (!append) AvailableTasks.Clear();
        foreach (var item in visible)
        {
            // The Id check skips tasks already shown, which matters when an appended page overlaps
            // earlier ones.
            if (AvailableTasks.Any(existing => existing.Id == item.Task.Id))
                continue;
            // The context has no Claim, SubmitDelivery or Accept delegate, so these cards only
            // open the detail view.
            AvailableTasks.Add(new TaskCardViewModel(item.Task, new TaskCardContext
            {
                ActorId = _actorId,
                OpenDetail = _navigator.OpenTaskDetail,
                Match = item.Reasons.Count > 0 || item.Gaps.Count > 0 ? item : null
            }));
        }
        HasAvailableTasks = AvailableTasks.Count > 0;
        // The empty text depends on HasMore. SetCursor must run before this for the text to be
        // right.
        AvailableTasksEmptyText = HasMore ? "本页没有符合条件的任务，可以继续查找。" : "当前没有可接取任务。";
    }

    /// <summary>
    /// Only the actor and detail navigation are set, so cards in MyTasks show no delivery, accept
    /// or claim actions.
    /// </summary>
    private TaskCardContext CreateContext()
    {
        return new TaskCardContext
        {
            ActorId = _actorId,
            OpenDetail = _navigator.OpenTaskDetail
        };
    }

    private void RenderMine()
    {
        MyTasks.Clear();
        // "全部" keeps everything and "我发布的" keeps tasks the actor requested. Any other value,
        // including "我接取的", keeps tasks with an assignment for the actor in any status.
        foreach (var task in _allMine.Where(task => MineFilter switch
                 {
                     "全部" => true,
                     "我发布的" => task.RequesterId == _actorId,
                     _ => task.Assignments.Any(item => item.SupplierId == _actorId)
                 }))
        {
            MyTasks.Add(new TaskCardViewModel(task, CreateContext()));
        }
        HasMyTasks = MyTasks.Count > 0;
    }

    private void SetCursor(string? value)
    {
        _nextCursor = value;
        OnPropertyChanged(nameof(HasMore));
        LoadMoreCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Continues the current available list without bumping the generation, so a new search started
    /// meanwhile makes this result stale.
    /// </summary>
    private async Task LoadMoreAsync()
    {
        var cursor = _nextCursor;
        var criteria = _continuationCriteria;
        // Cursor and criteria are captured first, so a reset during the await cannot change which
        // page is requested.
        if (_disposed || cursor is null || criteria is null) return;
        var generation = _availableGeneration;
        var query = _lastQuery;
        SetStatus("正在加载更多任务……");
        try
        {
            // Same routing as the first page: the API for the unfiltered list and the local
            // assistant's paging for text queries.
            var response = query.Length == 0
                ? await _client.SearchTasksAsync(
                    new TaskSearchRequest("", 20, cursor, criteria),
                    _cancellation.Token)
                : await _local.SearchPageAsync(criteria, cursor, _cancellation.Token);
            if (!IsCurrentAvailable(generation)) return;
            // The previous criteria are kept when the page returns none, so later pages use the
            // same filter.
            _continuationCriteria = response.ContinuationCriteria ?? criteria;
            // A cursor returned unchanged ends paging, which stops LoadMore from fetching the same
            // page forever.
            SetCursor(response.NextCursor == cursor ? null : response.NextCursor);
            RenderAvailable(response.Items, append: true);
            SetStatus(AvailableTasks.Count > 0 ? $"当前已找到 {AvailableTasks.Count} 个任务。" : string.Empty, success: true);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            if (IsCurrentAvailable(generation)) ReportAvailableError(ex, "无法加载更多任务，请重试。");
        }
    }

    /// <summary>
    /// True only while this instance is alive and no newer available load has started.
    /// </summary>
    private bool IsCurrentAvailable(long generation) => !_disposed && generation == _availableGeneration;

    private void ReportAvailableError(Exception error, string message)
    {
        if (error is MilanorApiException { IsUnauthorized: true })
        {
            _navigator.SessionExpired();
            return;
        }
        // InvalidOperationException messages are shown as they are. Other failures get the
        // caller's fixed message.
        SetStatus(error is InvalidOperationException ? error.Message : message, error: true);
    }

    /// <summary>
    /// These exception types are reported to the user. Any other exception propagates out of the
    /// load methods.
    /// </summary>
    private static bool IsReadFailure(Exception error) =>
        error is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException
        or InvalidOperationException;

    /// <summary>
    /// Repeated calls do nothing. Cancelling aborts in-flight requests, and the _disposed checks
    /// stop late results from touching the lists.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}

/// <summary>
/// Display wrapper for one assignment. Delivered means Submitted, PreChecked or Accepted.
/// </summary>
public sealed record AssignmentChoice(AssignmentResponse Value)
{
    public string Supplier => Display.Actor(Value.SupplierId);
    public string Status => Display.Status(Value.Status);
    /// <summary>
    /// The default Guid string is 36 characters, so the eight-character slice always works. For
    /// example, 3f2a9c1e-… gives "3f2a9c1e".
    /// </summary>
    public string ShortId => Value.Id.ToString()[..8];
    public string Meta => $"{Status} · {ShortId}";
    public bool IsDelivered => Value.Status is "Submitted" or "PreChecked" or "Accepted";
    public override string ToString() => $"{Supplier} · {Meta}";
}
