/*
 * Drives the desktop assistant chat. User text and follow-up answers go to a local assistant and
 * the API client, and the replies become chat cards, a publication editor, supplier match lists
 * and task action cards. Each claim and reward field invalidates the validated preview and renews
 * the publish operation id, so a stale check cannot be confirmed. Sidebar searches share a
 * generation counter and cursor, and an awaited result is dropped if the generation, cursor or
 * _disposed changed meanwhile. Busy flags combine into CanChangeConversation, which gates the
 * commands, and one CancellationTokenSource, cancelled in Dispose, stops outstanding calls.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Client.Avalonia.Services;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed partial class AssistantViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Task under discussion. When set, free-form messages are discussed against this task instead
    /// of going to general chat, and TaskContextText shows its title.
    /// </summary>
    private Guid? _currentTaskId;
    private bool _isTaskConversationBusy;
    /// <summary>
    /// Intake held back while the user decides whether it continues the current task or starts
    /// another. ContinueTopicCommand consumes it and ClearDraft drops it.
    /// </summary>
    private TaskIntakeResponse? _pendingTopic;
    private bool _hasTopicConfirmation;
    private bool _publicationConfirmed;
    private TaskDraftValidationResponse? _publicationPreview;
    private int _claimTimeoutMinutes;
    private DateTime? _claimOpensDate;
    private DateTime? _claimClosesDate;
    private TimeSpan? _claimOpensTime;
    private TimeSpan? _claimClosesTime;
    private bool _requiresRequesterApproval;
    /// <summary>
    /// Paging cursor for loading more available tasks. HasMoreAvailable needs both this and
    /// _availableCriteria.
    /// </summary>
    private string? _nextCursor;
    private SupplierSearchCriteria? _availableCriteria;
    /// <summary>
    /// Incremented by BeginAvailableQuery. Each sidebar query captures it and discards its result
    /// if another query began meanwhile.
    /// </summary>
    private long _availableGeneration;
    private const string Surface = "desktop";
    private readonly MilanorApiClient _client;
    private readonly LocalDesktopAssistant _local;
    private readonly string _actorId;
    private readonly IMilanorNavigator _navigator;
    private readonly DispatcherTimer _mineRefreshTimer;
    /// <summary>
    /// Local intake run (saved draft) behind the current suggestion. It is discarded from disk
    /// after publication and compared by IsCurrentPublication.
    /// </summary>
    private Guid? _intakeRunId;
    private string? _supplierSessionId;
    private bool _supplierMode;
    private bool _isSending;
    private bool _isPublishing;
    /// <summary>
    /// Reentrancy flags: a refresh started while one of the same kind is running returns at once
    /// rather than queueing.
    /// </summary>
    private bool _refreshingMine;
    private bool _refreshingAvailable;
    private bool _isActive;
    private bool _disposed;
    private bool _statusIsError;
    private bool _statusIsSuccess;
    private bool _hasSuggestion;
    private bool _hasMyTasks;
    private bool _hasAvailableTasks;
    private IntakeResult? _latestAnalysis;
    private TaskIntakeRunRecord? _restorableDraft;
    /// <summary>
    /// True while ChangeDraftAsync runs a restore, discard or clear. It is one of the flags that
    /// make CanChangeConversation false.
    /// </summary>
    private bool _changingDraft;
    private bool _hasRestorableDraft;

    public ObservableCollection<RewardStageEditorViewModel> RewardStages { get; } = new();
    public ObservableCollection<RewardTierEditorViewModel> RewardTiers { get; } = new();
    public IReadOnlyList<string> ClaimModes { get; } = ["FirstCome", "Apply", "Contest"];
    public IReadOnlyList<string> RewardModes { get; } = ["None", "Fixed", "PerPerson", "PerUnit", "Staged"];

    public AsyncRelayCommand ClearDraftCommand { get; private set; } = null!;
    public RelayCommand NewConversationCommand { get; private set; } = null!;
    public RelayCommand ContinueTopicCommand { get; private set; } = null!;
    public RelayCommand NewTopicCommand { get; private set; } = null!;
    public RelayCommand AddRewardStageCommand { get; private set; } = null!;
    public RelayCommand AddRewardTierCommand { get; private set; } = null!;
    public AsyncRelayCommand MoreAvailableCommand { get; private set; } = null!;
    /// <summary>
    /// Every policy field setter calls InvalidatePublication when SetProperty reports a change, so
    /// any edit drops the checked preview and its confirmation.
    /// </summary>
    public string ClaimMode { get => _claimMode; set { if (SetProperty(ref _claimMode, value)) InvalidatePublication(); } }
    public int SlotCapacity { get => _slotCapacity; set { if (SetProperty(ref _slotCapacity, value)) InvalidatePublication(); } }
    public bool RequiresRequesterApproval { get => _requiresRequesterApproval; set { if (SetProperty(ref _requiresRequesterApproval, value)) InvalidatePublication(); } }
    public int ClaimTimeoutMinutes { get => _claimTimeoutMinutes; set { if (SetProperty(ref _claimTimeoutMinutes, value)) InvalidatePublication(); } }
    public DateTime? ClaimOpensDate { get => _claimOpensDate; set { if (SetProperty(ref _claimOpensDate, value)) InvalidatePublication(); } }
    public DateTime? ClaimClosesDate { get => _claimClosesDate; set { if (SetProperty(ref _claimClosesDate, value)) InvalidatePublication(); } }
    public TimeSpan? ClaimOpensTime { get => _claimOpensTime; set { if (SetProperty(ref _claimOpensTime, value)) InvalidatePublication(); } }
    public TimeSpan? ClaimClosesTime { get => _claimClosesTime; set { if (SetProperty(ref _claimClosesTime, value)) InvalidatePublication(); } }

    /// <summary>
    /// Also raises the two derived flags so the stage and tier editors follow the selected mode.
    /// </summary>
    public string RewardMode { get => _rewardMode; set { if (SetProperty(ref _rewardMode, value)) { InvalidatePublication(); OnPropertyChanged(nameof(IsStagedReward)); OnPropertyChanged(nameof(IsPerUnitReward)); } } }
    public bool IsStagedReward => RewardMode == "Staged";
    public bool IsPerUnitReward => RewardMode == "PerUnit";
    public string BudgetCap { get => _budgetCap; set { if (SetProperty(ref _budgetCap, value)) InvalidatePublication(); } }
    public bool PublicationConfirmed { get => _publicationConfirmed; set => SetProperty(ref _publicationConfirmed, value); }
    public bool HasPublicationPreview => _publicationPreview is not null;
    /// <summary>
    /// Multi-line summary of the validated draft for the confirmation step, empty when there is no
    /// preview. Requirement and delivery JSON go through Display.Json, while both policies are
    /// serialized with the shared OperationsViewModel options.
    /// </summary>
    public string PublicationReview => _publicationPreview is not { } preview ? "" : $"{preview.Draft.Title}\r\n{preview.Draft.Description}\r\n模板 {preview.Draft.TaskTypeKey} · {preview.Draft.TaskTemplateVersionId}\r\n奖励 {preview.Draft.RewardAmount ?? 0} {preview.Draft.RewardCurrency} · 托管 {preview.EscrowAmount} {preview.Draft.RewardCurrency}\r\n{(preview.RequiresHumanReview ? "发布后进入人工审核" : "发布后可接取")}\r\n需求字段 {Display.Json(preview.Draft.RequirementsJson)}\r\n交付约定 {Display.Json(preview.Draft.DeliverySpecJson)}\r\n接取策略 {JsonSerializer.Serialize(preview.Draft.ClaimPolicy, OperationsViewModel.JsonOptions)}\r\n奖励策略 {JsonSerializer.Serialize(preview.Draft.RewardPolicy, OperationsViewModel.JsonOptions)}";

    /// <summary>
    /// Runs from the constructor after SendCommand and PublishCommand exist. It ends in
    /// InitializeDraftRestoration, whose RefreshDraftCommands touches all of these commands.
    /// </summary>
    private void InitializeConversationActions()
    {
        ClearDraftCommand = new(() => ChangeDraftAsync(DiscardCurrentDraftAsync), () => CanChangeConversation);
        // A new conversation clears the draft silently, empties the chat and posts a fresh
        // greeting. NewTopicCommand below keeps the chat history and only resets the draft.
        NewConversationCommand = new(() => { ClearDraft(report: false); Messages.Clear(); AppendMessage(new ChatMessageViewModel("已开始新会话，请描述你要发布、寻找或讨论的任务。", false, false)); }, () => CanChangeConversation);
        NewTopicCommand = new(() => { ClearDraft(report: false); AppendMessage(new ChatMessageViewModel("已另起一个任务，请重新描述需求。原任务不会被发布或取消。", false, false)); }, () => CanChangeConversation);
        ContinueTopicCommand = new(() =>
        {
            // This command has no can-execute delegate, so the busy check is made inside.
            if (!CanChangeConversation) return;
            // The pending intake is taken and cleared before the null check, so a second click
            // finds nothing and returns.
            var intake = _pendingTopic; _pendingTopic = null; HasTopicConfirmation = false;
            if (intake is null) return;
            // Re-rendered with CanAutoPublish false, so RenderSuggestion asks the follow-up
            // question and keeps the publish editor hidden.
            RenderSuggestion(new(intake.Analysis, intake.Template?.Key, intake.Template?.Id, intake.InteractionSteps, intake.Analysis.FollowUpQuestion, false, intake.DraftRequirementsJson, intake.DraftDeliverySpecJson));
            AppendMessage(new ChatMessageViewModel("继续补充当前任务。请回答缺失条件或进一步说明。", false, false));
        });
        // Each stage gets a remove command that drops it and invalidates the preview, and any
        // property edit on it invalidates the preview too. Tiers below are wired the same way.
        AddRewardStageCommand = new(() => { var stage = new RewardStageEditorViewModel(); stage.RemoveCommand = new(() => { RewardStages.Remove(stage); InvalidatePublication(); }); stage.PropertyChanged += (_, _) => InvalidatePublication(); RewardStages.Add(stage); InvalidatePublication(); });
        AddRewardTierCommand = new(() => { var tier = new RewardTierEditorViewModel(); tier.RemoveCommand = new(() => { RewardTiers.Remove(tier); InvalidatePublication(); }); tier.PropertyChanged += (_, _) => InvalidatePublication(); RewardTiers.Add(tier); InvalidatePublication(); });
        MoreAvailableCommand = new(async () =>
        {
            if (_disposed || !HasMoreAvailable || _availableCriteria is not { } criteria) return;
            // Cursor and generation are captured before the await. If either moved because of a
            // new query, a refresh or another page, this page is discarded, so results from one
            // search never append to another's list.
            var cursor = _nextCursor; var generation = _availableGeneration;
            try
            {
                var page = await _local.SearchPageAsync(criteria, cursor, _cancellation.Token);
                if (_disposed || generation != _availableGeneration || cursor != _nextCursor) return;
                // When the page carries no continuation criteria, the previous ones are kept for
                // the next page.
                _availableCriteria = page.ContinuationCriteria ?? criteria; SetCursor(page.NextCursor);
                RenderAvailable(page.Items, append: true);
            }
            catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
            { if (!_disposed && generation == _availableGeneration && cursor == _nextCursor) HandleAssistantError(error); }
        });
        InitializeDraftRestoration();
    }

    /// <summary>
    /// Called after any draft edit. It clears the preview, which unchecks PublicationConfirmed and
    /// resets the button text, and issues a new publish operation id so IsCurrentPublication
    /// rejects the outcome of a publish begun before the edit.
    /// </summary>
    private void InvalidatePublication()
    {
        SetPublicationPreview(null);
        _publishOperationId = $"desktop-publish:{Guid.NewGuid():N}";
    }

    private void SetPublicationPreview(TaskDraftValidationResponse? preview)
    {
        // With a preview the button offers confirmation, and without one it offers the check.
        // Either way the user must tick confirmation again.
        _publicationPreview = preview; PublicationConfirmed = false; PublishButtonText = preview is null ? "检查发布草案" : "确认发布任务";
        OnPropertyChanged(nameof(HasPublicationPreview)); OnPropertyChanged(nameof(PublicationReview));
    }

    /// <summary>
    /// Resets everything tied to the current draft and discussion; report only controls the closing
    /// chat notice. Nothing here calls the server, so published tasks keep their state.
    /// </summary>
    private void ClearDraft(bool report)
    {
        // Begun first so any sidebar search still in flight is discarded.
        BeginAvailableQuery(); _intakeRunId = null; _latestAnalysis = null; _pendingTopic = null; HasSuggestion = false;
        HasTopicConfirmation = false; _supplierMode = false; _supplierSessionId = null; _currentTaskId = null; _currentTaskTitle = string.Empty;
        _conversationHistory.Clear(); _supplierHistory.Clear(); _taskDiscussionHistory.Clear();
        // Each of these setters may call InvalidatePublication. The explicit call at the end still
        // guarantees a fresh operation id when none of them changed anything.
        SuggestedTitle = SuggestedDescription = SuggestedReward = string.Empty; ClaimMode = "FirstCome"; SlotCapacity = 1; RequiresRequesterApproval = false;
        ClaimTimeoutMinutes = 0; ClaimOpensDate = null; ClaimOpensTime = null; ClaimClosesDate = null; ClaimClosesTime = null;
        // A new ConversationId separates later local chat calls from the cleared conversation.
        RewardMode = "None"; BudgetCap = string.Empty; RewardStages.Clear(); RewardTiers.Clear(); ConversationId = Guid.NewGuid().ToString("N"); OnPropertyChanged(nameof(ConversationId)); OnPropertyChanged(nameof(TaskContextText));
        // Task action cards are marked invalid but stay in the chat, while follow-up and picker
        // cards are removed.
        foreach (var message in Messages.OfType<AssistantTaskActionMessageViewModel>()) message.Invalidate();
        RemoveMessageOfType<FollowUpMessageViewModel>(); RemoveMessageOfType<AssistantTaskPickerMessageViewModel>(); InvalidatePublication();
        if (report) AppendMessage(new ChatMessageViewModel("当前本地草稿已清除。已发布任务保持服务端状态。", false, false));
    }

    private void ShowTopicConfirmation(TaskIntakeResponse intake)
    {
        // Parks an ambiguous intake: the suggestion and follow-up cards are hidden until the user
        // continues the current task or starts a new one.
        _pendingTopic = intake; HasTopicConfirmation = true; HasSuggestion = false; RemoveMessageOfType<FollowUpMessageViewModel>();
        TopicQuestion = intake.FollowUpQuestion ?? "这次描述是在补充当前任务，还是开始另一件任务？";
        SetStatus("请先选择继续当前任务或另起任务。");
    }

    /// <summary>
    /// Turns the editor fields into claim and reward policy DTOs. The first invalid field throws an
    /// ArgumentException carrying a localized message.
    /// </summary>
    private (ClaimPolicyDto Claim, RewardPolicyDto Reward) BuildPublicationPolicies()
    {
        // A date with no time gives local midnight of that day, and a time of 9:30 adds nine and a
        // half hours. The value is marked Local, so the offset is the machine's offset for that
        // moment. A null date gives null and ignores any time.
        static DateTimeOffset? At(DateTime? date, TimeSpan? time)
            => date is null ? null : new DateTimeOffset(DateTime.SpecifyKind(date.Value.Date + (time ?? TimeSpan.Zero), DateTimeKind.Local));
        if (SlotCapacity < 1) throw new ArgumentException("名额至少为 1。");
        // For example, Contest with SlotCapacity 2 throws, while FirstCome with 2 is accepted.
        if (ClaimMode == "Contest" && SlotCapacity != 1) throw new ArgumentException("比稿任务只能有一个最终中选名额。");
        // Capacity above one selects the per-person-once rule and otherwise once: 3 slots gives
        // PerPersonOnce, 1 gives Once.
        var claim = new ClaimPolicyDto(ClaimMode, SlotCapacity > 1 ? "PerPersonOnce" : "Once", SlotCapacity, null, 0, null, ClaimTimeoutMinutes, At(ClaimOpensDate, ClaimOpensTime), At(ClaimClosesDate, ClaimClosesTime), RequiresRequesterApproval);
        // An empty budget means no cap; otherwise it must pass PositiveMoney.
        decimal? budget = string.IsNullOrWhiteSpace(BudgetCap) ? null : PositiveMoney(BudgetCap, "奖励总预算");
        decimal PositiveMoney(string text, string label)
        {
            // Accepts only positive amounts with at most two decimals, parsed in the current
            // culture. 12.5 passes, 0 fails, and 12.345 fails because rounding to two places
            // changes it.
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var money) || money <= 0 || decimal.Round(money, 2) != money) throw new ArgumentException($"{label}需要是大于零、最多两位小数的金额。");
            return money;
        }
        IReadOnlyList<RewardStageDto>? stages = null; IReadOnlyList<RewardTierDto>? tiers = null;
        if (RewardMode == "Staged")
        {
            if (RewardStages.Count == 0) throw new ArgumentException("请至少添加一个奖励阶段。");
            // Stage order comes from list position, starting at 1, and names are trimmed. Amounts
            // may be zero but not negative.
            stages = RewardStages.Select((stage, index) => new RewardStageDto(stage.Key, stage.Name.Trim(), index + 1, stage.Trigger, NonnegativeMoney(stage.Amount, "阶段金额或比例"), stage.AmountType, string.IsNullOrWhiteSpace(stage.RequiredArtifactKey) ? null : stage.RequiredArtifactKey.Trim(), stage.ReleaseMode)).ToArray();
        }
        if (RewardMode == "PerUnit")
        {
            if (RewardTiers.Count == 0) throw new ArgumentException("请至少添加一个按件计价区间。");
            // An empty To leaves the tier open-ended as null, and From is passed as entered.
            tiers = RewardTiers.Select(tier => new RewardTierDto(tier.From, string.IsNullOrWhiteSpace(tier.To) ? null : int.Parse(tier.To, CultureInfo.CurrentCulture), NonnegativeMoney(tier.UnitAmount, "单价"))).ToArray();
        }
        // Fixed and PerPerson only validate SuggestedReward here; the amount is not part of the
        // returned reward policy.
        if (RewardMode is "Fixed" or "PerPerson") PositiveMoney(SuggestedReward, "奖励金额");
        var reward = new RewardPolicyDto(RewardMode, budget, stages, tiers);
        return (claim, reward);
    }

    /// <summary>
    /// Same check as PositiveMoney except zero is allowed: 0 and 3.75 pass, while -1 and 1.005
    /// fail.
    /// </summary>
    private static decimal NonnegativeMoney(string text, string label)
    {
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var money) || money < 0 || decimal.Round(money, 2) != money) throw new ArgumentException($"{label}不能为负数，且最多两位小数。");
        return money;
    }

    /// <summary>
    /// Starts a new sidebar query by dropping criteria and cursor, which ends paging. It returns
    /// the new generation for the caller to compare after its await.
    /// </summary>
    private long BeginAvailableQuery()
    { _availableCriteria = null; SetCursor(null); return ++_availableGeneration; }
    private void SetCursor(string? cursor) { _nextCursor = cursor; OnPropertyChanged(nameof(HasMoreAvailable)); }

    /// <summary>
    /// An unauthorized API error hands the session to the navigator. A cancellation is reported as
    /// a local inference timeout, and anything else shows its message as an error status.
    /// </summary>
    private void HandleAssistantError(Exception error)
    {
        if (_disposed) return;
        if (error is MilanorApiException { IsUnauthorized: true }) _navigator.SessionExpired();
        else SetStatus(error is OperationCanceledException ? "本地推理请求超时，未切换到服务端 Agent。请检查连接后重试。" : error.Message, error: true);
    }

    /// <summary>
    /// Routes a classified intent. For requester and supplier routes it only clears the task
    /// context and returns false; every other path handles the message here and returns true,
    /// including when disposal interrupts it.
    /// </summary>
    private async Task<bool> HandleConversationIntentAsync(AssistantIntentResponse intent, string message)
    {
        if (intent.Route is "requester" or "supplier") { _currentTaskId = null; OnPropertyChanged(nameof(TaskContextText)); return false; }
        RemoveThinking();
        if (intent.Route == "tasks")
        {
            var mineByIntent = await _client.ListMineAsync(_cancellation.Token); if (_disposed) return true;
            Messages.Add(new SupplierMatchesMessageViewModel(mineByIntent.Select(task => new TaskCardViewModel(task, CreateContext())), "我的发布与接取记录", "查看完整任务后，可继续在对话中指定任务讨论。"));
            return true;
        }
        // Tool names are matched exactly, and the operations-related tools all open the same
        // operations view.
        switch (intent.ToolName)
        {
            case "view_profile": _navigator.OpenProfile(); return true;
            case "view_task_templates":
                var templates = await _client.GetTaskTemplatesAsync(_cancellation.Token); if (_disposed) return true;
                AppendMessage(new ChatMessageViewModel(string.Join("\n\n", templates.Select(template => $"{template.Name}：{string.Join("、", template.Schema.Fields.Select(field => field.Label + (field.Required ? "（必填）" : string.Empty)))}\n交付要求：{string.Join("、", template.Schema.Delivery.Select(delivery => delivery.Label))}")), false, false)); return true;
            case "view_operations_overview" or "view_audit" or "manage_users" or "manage_business_agent_configuration" or "view_human_actions" or "resolve_human_action" or "operations_review" or "operations_precheck": _navigator.OpenOperations(); return true;
            // Task-scoped tools use the task id from the extracted fields, else the task under
            // discussion. With neither, a picker card lists candidates and nothing happens until
            // one is chosen.
            case "discuss_task" or "view_task_detail" or "update_task" or "cancel_task":
                {
                    var taskId = ExtractTaskId(intent.ExtractedFields) ?? _currentTaskId;
                    if (taskId.HasValue) await DiscussOrPlanAsync(taskId.Value, message, intent.ToolName);
                    else
                    {
                        var candidates = await _client.ListMineAsync(_cancellation.Token); if (_disposed) return true;
                        // Update and cancel candidates are limited to tasks the actor requested.
                        if (intent.ToolName is "update_task" or "cancel_task") candidates = candidates.Where(task => task.RequesterId == _actorId).ToArray();
                        RemoveMessageOfType<AssistantTaskPickerMessageViewModel>();
                        Messages.Add(new AssistantTaskPickerMessageViewModel(candidates.Select(task => new AssistantTaskChoice(task.Title, Display.Status(task.Status), () => DiscussOrPlanAsync(task.Id, message, intent.ToolName)))));
                        SetStatus(candidates.Count == 0 ? "当前没有可处理的任务。" : "请明确选择任务，确认前不会修改或取消。");
                    }
                    return true;
                }
            // Any other non-null tool except conversation opens the task detail when an id was
            // extracted, and otherwise just posts the reply. A null tool or conversation falls
            // through to the chat below.
            case not null and not "conversation":
                var fallbackTaskId = ExtractTaskId(intent.ExtractedFields);
                if (fallbackTaskId is { } id) _navigator.OpenTaskDetail(id);
                else AppendMessage(new ChatMessageViewModel(intent.Reply ?? "请先选择具体任务，再在完整详情中确认这项业务操作。", false, false));
                return true;
        }
        // With a task in context, the message is discussed against that task; otherwise it is
        // general chat carrying at most the last 24 turns.
        var discussion = _currentTaskId is { } discussionTaskId ? await DiscussCoreAsync(discussionTaskId, message) : await _local.ChatAsync(message, ConversationId, Slice(_conversationHistory, 24), _cancellation.Token);
        if (_disposed) return true;
        var reply = discussion.Reply ?? discussion.Explanation; AppendMessage(new ChatMessageViewModel(reply, false, false));
        // Both turns are recorded only after the reply arrives, so a failed call leaves the
        // history unchanged.
        _conversationHistory.Add(new("user", message)); _conversationHistory.Add(new("assistant", reply)); SetStatus("本地业务对话已完成。", success: true);
        return true;
    }

    /// <summary>
    /// Only a JSON string that parses as a Guid counts. Numbers, objects or other text yield null.
    /// </summary>
    private static Guid? ExtractTaskId(IReadOnlyDictionary<string, JsonElement> fields)
        => fields is not null && fields.TryGetValue("taskId", out var raw) && raw.ValueKind == JsonValueKind.String && Guid.TryParse(raw.GetString(), out var id) ? id : null;

    /// <summary>
    /// Discusses a chosen task and, for the requester, may attach an update or cancel confirmation
    /// card. Nothing is changed on the server here.
    /// </summary>
    private async Task DiscussOrPlanAsync(Guid taskId, string message, string tool)
    {
        // Only one task conversation runs at a time, and none while a draft change or publish is
        // running. A picker click during that time only sets a status.
        if (_disposed || _isTaskConversationBusy || _changingDraft || _isPublishing) { SetStatus("正在处理任务对话，请稍候再选择。"); return; }
        _isTaskConversationBusy = true; OnPropertyChanged(nameof(CanChangeConversation));
        try
        {
            var task = await _client.GetTaskAsync(taskId, _cancellation.Token); if (_disposed) return;
            // Switching to another task starts a fresh discussion history, while staying on the
            // same task keeps it.
            if (_currentTaskId != taskId) _taskDiscussionHistory.Clear();
            _currentTaskId = taskId; _currentTaskTitle = task.Title; OnPropertyChanged(nameof(TaskContextText));
            // Cancel requests skip the assistant and go straight to a confirmation card, with the
            // user's message as the reason.
            if (tool == "cancel_task") { OfferTaskAction(task, tool, task.Title, task.Description, message); return; }
            var result = await DiscussCoreAsync(taskId, message, task); if (_disposed) return;
            AppendMessage(new ChatMessageViewModel(result.Reply ?? result.Explanation, false, false));
            // An update card is offered when the user asked for an update or the assistant
            // proposed one, and only to the requester. It uses the suggested title and description
            // where given.
            if (tool == "update_task" || result.ToolName == "update_task")
            {
                if (task.RequesterId == _actorId) OfferTaskAction(task, "update_task", result.SuggestedTitle ?? task.Title, result.SuggestedDescription ?? task.Description, string.Empty);
            }
            else if (result.ToolName == "cancel_task" && task.RequesterId == _actorId) OfferTaskAction(task, "cancel_task", task.Title, task.Description, message);
            SetStatus("任务讨论已更新，正式变更需要确认卡片。", success: true);
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or InvalidOperationException)
        { HandleAssistantError(error); }
        finally { _isTaskConversationBusy = false; OnPropertyChanged(nameof(CanChangeConversation)); }
    }

    /// <summary>
    /// Fetches the task unless one was passed in, then asks the local assistant with at most the
    /// last 24 discussion turns. The token is checked between the two calls so a cancelled view
    /// model does not start the second.
    /// </summary>
    private async Task<ConversationAnalysisResponse> DiscussCoreAsync(Guid taskId, string message, TaskResponse? knownTask = null)
    {
        var cancellation = _cancellation.Token;
        var current = knownTask ?? await _client.GetTaskAsync(taskId, cancellation);
        cancellation.ThrowIfCancellationRequested();
        var result = await _local.DiscussAsync(current, message, ConversationId, Slice(_taskDiscussionHistory, 24), cancellation);
        if (!_disposed) { _taskDiscussionHistory.Add(new("user", message)); _taskDiscussionHistory.Add(new("assistant", result.Reply ?? result.Explanation)); }
        return result;
    }

    private void OfferTaskAction(TaskResponse task, string tool, string title, string description, string reason)
    {
        // Only the requester gets a card. Earlier cards are invalidated before being removed, so
        // one action card remains.
        if (task.RequesterId != _actorId) { SetStatus("只有需求方可从此确认卡修改或取消任务。", true); return; }
        foreach (var previous in Messages.OfType<AssistantTaskActionMessageViewModel>()) previous.Invalidate();
        RemoveMessageOfType<AssistantTaskActionMessageViewModel>();
        Messages.Add(new AssistantTaskActionMessageViewModel(task, tool, title, description, reason, ConfirmTaskActionAsync));
    }

    /// <summary>
    /// Runs a confirmed update or cancel. The operation id is read once, and IsCurrentAction is
    /// rechecked after the awaits, so a card that was invalidated, unchecked or replaced meanwhile
    /// does nothing.
    /// </summary>
    private async Task ConfirmTaskActionAsync(AssistantTaskActionMessageViewModel action)
    {
        if (_disposed || !action.CanAct) return;
        if (!action.Confirmed) { SetStatus("请先核对确认卡并勾选确认。", true); return; }
        var operationId = action.OperationId;
        var title = action.Title.Trim(); var description = action.Description.Trim(); var reason = action.Reason.Trim();
        var cancellation = _cancellation.Token;
        try
        {
            // Validation failures throw ArgumentException, which is caught below and shown as a
            // status.
            if (action.IsUpdate && (title.Length == 0 || description.Length == 0)) throw new ArgumentException("标题和任务说明不能为空。");
            if (action.IsCancel && reason.Length == 0) throw new ArgumentException("取消任务需要填写原因。");
            var current = await _client.GetTaskAsync(action.Task.Id, cancellation);
            if (!IsCurrentAction(action, operationId)) return;
            // A changed revision means the card was built on old data, so it is invalidated
            // instead of being sent.
            if (current.Revision != action.Task.Revision) { action.Invalidate(); SetStatus("任务已更新，请重新读取并审阅新的确认卡。", true); return; }
            // expectedRevision carries the revision the card was built on. A concurrency_conflict
            // reply is handled below like the revision mismatch above.
            var payload = JsonSerializer.SerializeToElement(new { taskId = action.Task.Id, title, description, reason, expectedRevision = action.Task.Revision });
            await new MilanorBusinessActions(_client).ExecuteAsync(action.ToolName, payload, operationId, cancellation);
            if (_disposed) return;
            if (IsCurrentAction(action, operationId)) { action.Complete(); AppendMessage(new ChatMessageViewModel(action.IsUpdate ? "任务修改已保存。" : "任务已取消，后续状态以服务端为准。", false, false)); }
            // Lists are refreshed even when the card is no longer current, because the action has
            // already run.
            await RefreshAllAsync();
        }
        catch (MilanorApiException conflict) when (conflict.Code == "concurrency_conflict")
        { if (IsCurrentAction(action, operationId)) { action.Invalidate(); SetStatus("任务已更新，请重新读取并审阅新的确认卡。", true); } }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or ArgumentException or OperationCanceledException)
        { if (IsCurrentAction(action, operationId)) HandleAssistantError(error); }
    }

    /// <summary>
    /// A card is current only if it can still act, is still confirmed and carries the operation id
    /// captured before the awaits.
    /// </summary>
    private bool IsCurrentAction(AssistantTaskActionMessageViewModel action, string operationId)
        => !_disposed && action.CanAct && action.Confirmed && action.OperationId == operationId;

    /// <summary>
    /// A publish result counts only if no edit renewed the operation id and the intake run is
    /// unchanged.
    /// </summary>
    private bool IsCurrentPublication(string operationId, Guid? intakeRunId)
        => !_disposed && operationId == _publishOperationId && intakeRunId == _intakeRunId;

    private string _currentTaskTitle = string.Empty;
    private readonly List<ConversationTurn> _taskDiscussionHistory = [];
    private string _topicQuestion = string.Empty;
    /// <summary>
    /// These defaults match the values ClearDraft restores.
    /// </summary>
    private string _claimMode = "FirstCome"; private string _rewardMode = "None"; private string _budgetCap = string.Empty;
    private int _slotCapacity = 1;

    public bool HasTopicConfirmation { get => _hasTopicConfirmation; private set => SetProperty(ref _hasTopicConfirmation, value); }
    public string TopicQuestion { get => _topicQuestion; private set => SetProperty(ref _topicQuestion, value); }
    public string TaskContextText => _currentTaskId is null ? "当前会话可发布任务、找任务或咨询业务" : $"正在讨论：{_currentTaskTitle}";
    public bool HasMoreAvailable => _availableCriteria is not null && !string.IsNullOrEmpty(_nextCursor);
    /// <summary>
    /// Conversation-changing commands check this. Raising it refreshes all of their can-execute
    /// states through the handler in InitializeDraftRestoration.
    /// </summary>
    public bool CanChangeConversation => !_disposed && !_isSending && !_isPublishing && !_isTaskConversationBusy && !_changingDraft;

    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<ConversationTurn> _conversationHistory = [];
    private readonly List<ConversationTurn> _supplierHistory = [];
    /// <summary>
    /// Renewed by InvalidatePublication and RenderSuggestion.
    /// </summary>
    private string _publishOperationId = $"desktop-publish:{Guid.NewGuid():N}";
    public ObservableCollection<object> Messages { get; } = [];
    public ObservableCollection<TaskCardViewModel> MyTasks { get; } = [];
    public ObservableCollection<TaskCardViewModel> AvailableTasks { get; } = [];
    public IReadOnlyList<string> RewardCurrencies { get; } = new[] { "CNY" };

    private string _inputText = string.Empty;
    private string _statusText = string.Empty;
    private string _sendButtonText = "发送";
    private string _publishButtonText = "检查发布草案";
    private string _suggestionExplanation = string.Empty;
    private string _suggestedTitle = string.Empty;
    private string _suggestedDescription = string.Empty;
    private string _suggestedReward = string.Empty;
    private string _selectedCurrency = "CNY";
    private string _routeNoteText = "智能服务";
    private string _searchQuery = string.Empty;
    private bool _isTaskSidebarOpen = true;
    private string _myTasksEmptyText = "正在加载……";
    private string _availableTasksEmptyText = "正在加载……";

    public AssistantViewModel(MilanorApiClient client, string actorId, IMilanorNavigator navigator, LocalDesktopAssistant? local = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _actorId = actorId ?? throw new ArgumentNullException(nameof(actorId));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        // local can be injected. Otherwise one is built over a draft folder under local
        // application data, named by the hex SHA-256 of the base URL joined with the actor id, so
        // each server and actor pair keeps separate drafts.
        _local = local ?? new LocalDesktopAssistant(client, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraneRen.Milanor", "drafts", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(client.BaseUrl + actorId)))));
        ConversationId = Guid.NewGuid().ToString("N");
        // These handlers keep the derived Has flags in step with the lists.
        Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMessages));
        MyTasks.CollectionChanged += (_, _) =>
        {
            HasMyTasks = MyTasks.Count > 0;
            OnPropertyChanged(nameof(HasMyTasks));
        };
        AvailableTasks.CollectionChanged += (_, _) =>
        {
            HasAvailableTasks = AvailableTasks.Count > 0;
            OnPropertyChanged(nameof(HasAvailableTasks));
        };
        SendCommand = new AsyncRelayCommand(() => SendAsync(), () => CanChangeConversation);
        // Publishing also needs a visible suggestion, which is why the HasSuggestion setter raises
        // this command's can-execute change.
        PublishCommand = new(PublishAsync, () => CanChangeConversation && HasSuggestion);
        RefreshMineCommand = new(RefreshMineAsync);
        RefreshAvailableCommand = new(RefreshAvailableAsync);
        SearchCommand = new(SearchAvailableAsync);
        ToggleTaskSidebarCommand = new(() => { _isTaskSidebarOpen = !_isTaskSidebarOpen; OnPropertyChanged(nameof(IsTaskSidebarOpen)); OnPropertyChanged(nameof(TaskSidebarToggleText)); });
        OpenTaskCenterCommand = new(_navigator.OpenTaskCenter);
        // Must follow the commands above, since the draft restoration handlers it installs raise
        // can-execute on SendCommand and PublishCommand.
        InitializeConversationActions();
        // Only the own-task list is polled, every 8 seconds, and only between Activate and
        // Deactivate.
        _mineRefreshTimer = new() { Interval = TimeSpan.FromSeconds(8) };
        _mineRefreshTimer.Tick += (_, _) => { if (_isActive && !_disposed) _ = RefreshMineAsync(); };
    }

    public string ConversationId { get; private set; }
    public bool HasMessages => Messages.Count > 0;
    public string InputText { get => _inputText; set => SetProperty(ref _inputText, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public bool StatusIsError { get => _statusIsError; private set => SetProperty(ref _statusIsError, value); }
    public bool StatusIsSuccess { get => _statusIsSuccess; private set => SetProperty(ref _statusIsSuccess, value); }
    public string SendButtonText { get => _sendButtonText; private set => SetProperty(ref _sendButtonText, value); }
    public string PublishButtonText { get => _publishButtonText; private set => SetProperty(ref _publishButtonText, value); }
    public bool HasSuggestion
    {
        get => _hasSuggestion;
        private set
        {
            if (SetProperty(ref _hasSuggestion, value)) PublishCommand.RaiseCanExecuteChanged();
        }
    }
    public string SuggestionExplanation { get => _suggestionExplanation; private set => SetProperty(ref _suggestionExplanation, value); }
    public string SuggestedTitle { get => _suggestedTitle; set { if (SetProperty(ref _suggestedTitle, value)) InvalidatePublication(); } }
    public string SuggestedDescription { get => _suggestedDescription; set { if (SetProperty(ref _suggestedDescription, value)) InvalidatePublication(); } }
    public string SuggestedReward { get => _suggestedReward; set { if (SetProperty(ref _suggestedReward, value)) InvalidatePublication(); } }
    public string SelectedCurrency { get => _selectedCurrency; set { if (SetProperty(ref _selectedCurrency, value)) InvalidatePublication(); } }
    public string RouteNoteText { get => _routeNoteText; private set => SetProperty(ref _routeNoteText, value); }
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value)) BeginAvailableQuery();
        }
    }
    public bool IsTaskSidebarOpen => _isTaskSidebarOpen;
    public string TaskSidebarToggleText => IsTaskSidebarOpen ? "收起任务栏" : "展开任务栏";
    public bool HasMyTasks { get => _hasMyTasks; private set => SetProperty(ref _hasMyTasks, value); }
    public bool HasAvailableTasks { get => _hasAvailableTasks; private set => SetProperty(ref _hasAvailableTasks, value); }
    public string MyTasksEmptyText { get => _myTasksEmptyText; private set => SetProperty(ref _myTasksEmptyText, value); }
    public string AvailableTasksEmptyText { get => _availableTasksEmptyText; private set => SetProperty(ref _availableTasksEmptyText, value); }

    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand PublishCommand { get; }
    public AsyncRelayCommand RefreshMineCommand { get; }
    public AsyncRelayCommand RefreshAvailableCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand ToggleTaskSidebarCommand { get; }
    public RelayCommand OpenTaskCenterCommand { get; }
    /// <summary>
    /// Analysis plus template and follow-up data. CanAutoPublish decides whether RenderSuggestion
    /// fills the publish editor or only asks for more.
    /// </summary>
    private sealed record IntakeResult(ConversationAnalysisResponse Analysis, string? TaskTypeKey, Guid? TemplateVersionId, IReadOnlyList<InteractionStep> InteractionSteps, string? FollowUpQuestion, bool CanAutoPublish, string? RequirementsJson, string? DeliverySpecJson);

    /// <summary>
    /// Greets the user, loads both lists, then looks for a saved draft to offer.
    /// </summary>
    public async Task InitializeAsync()
    {
        AppendMessage(new ChatMessageViewModel("已连接共工服务。当前端：桌面端。你可以发布任务，也可以查看和接取任务。", false, false));
        await RefreshAllAsync();
        await DiscoverDraftAsync();
    }

    public async Task RefreshAllAsync()
    {
        await Task.WhenAll(RefreshMineAsync(), RefreshAvailableAsync());
    }

    public void Activate()
    {
        _isActive = true;
        // Polling starts only if not disposed; Deactivate stops it.
        if (!_disposed) _mineRefreshTimer.Start();
    }

    public void Deactivate()
    {
        _isActive = false;
        _mineRefreshTimer.Stop();
    }

    private void SetStatus(string text, bool error = false, bool success = false)
    {
        // Both flags are reset on every call, so a plain status clears earlier error or success
        // styling.
        StatusText = text;
        StatusIsError = error;
        StatusIsSuccess = success;
    }

    private void AppendMessage(object message)
        => Messages.Add(message);

    private void RemoveThinking()
    {
        // Iterates backwards so RemoveAt does not shift items not yet visited.
        for (var index = Messages.Count - 1; index >= 0; index--)
            if (Messages[index] is ChatMessageViewModel { IsThinking: true }) Messages.RemoveAt(index);
    }

    /// <summary>
    /// Copies at most the last take turns. With 30 turns and take 24, the first 6 are skipped and
    /// the last 24 kept; 10 turns are copied whole.
    /// </summary>
    private static List<ConversationTurn> Slice(IReadOnlyList<ConversationTurn> history, int take)
        => history.Count <= take ? history.ToList() : history.Skip(history.Count - take).ToList();

    private void RenderSuggestion(IntakeResult result)
    {
        // Stores the analysis and refreshes the follow-up card first. Only a result with
        // CanAutoPublish fills the editor and shows the publish suggestion.
        _latestAnalysis = result;
        RenderFollowUp(result);
        if (!result.CanAutoPublish) { HasSuggestion = false; SetStatus(result.FollowUpQuestion ?? result.Analysis.Explanation ?? "继续描述你的需求即可。"); return; }
        SuggestedTitle = result.Analysis.SuggestedTitle ?? string.Empty;
        SuggestedDescription = result.Analysis.SuggestedDescription ?? string.Empty;
        // Formatted invariantly with up to two decimals, so 150.50 becomes 150.5. Without a
        // suggested amount the current value stays.
        SuggestedReward = result.Analysis.SuggestedRewardAmount?.ToString("0.##", CultureInfo.InvariantCulture) ?? SuggestedReward;
        // A positive amount switches the mode to Fixed only when no reward mode was chosen yet.
        if (result.Analysis.SuggestedRewardAmount is > 0 && RewardMode == "None") RewardMode = "Fixed";
        // The setters above renew this only when they change something, so it is renewed here
        // explicitly as well.
        _publishOperationId = $"desktop-publish:{Guid.NewGuid():N}";
        SuggestionExplanation = result.Analysis.Explanation ?? "可以发布为任务。";
        RouteNoteText = "桌面本地分析完成";
        HasSuggestion = true;
        SetStatus("发现了可交给其他人协助完成的事项，请确认后发布。", success: true);
    }

    private void RenderFollowUp(IntakeResult result)
    {
        RemoveMessageOfType<FollowUpMessageViewModel>();
        var steps = result.InteractionSteps.Count > 0 ? result.InteractionSteps : BuildSingleFollowUpStep(result);
        if (steps.Count == 0) return;
        // Replaces any earlier follow-up card. Answers submitted through the card are sent as a
        // new message.
        Messages.Add(new FollowUpMessageViewModel(steps, summary => SendAsync(summary), (text, isError) => SetStatus(text, isError)));
    }

    private static IReadOnlyList<InteractionStep> BuildSingleFollowUpStep(IntakeResult result)
    {
        // Without interaction steps, a single step is built from the follow-up question. It is a
        // single choice when the analysis offers options, each used as both value and label, and
        // free text otherwise. No question means no card.
        if (string.IsNullOrWhiteSpace(result.FollowUpQuestion)) return [];
        var options = (result.Analysis.FollowUpOptions ?? []).Select(option => new TemplateOption(option, option)).ToList();
        return [new InteractionStep("follow-up-answer", "follow_up_answer", options.Count > 0 ? "single_choice" : "textarea", result.FollowUpQuestion, options, true, true)];
    }

    private void RemoveMessageOfType<T>()
    {
        for (var index = Messages.Count - 1; index >= 0; index--)
            if (Messages[index] is T) Messages.RemoveAt(index);
    }

    /// <summary>
    /// Final bookkeeping after a publication: hides the editor, deletes the local draft for the
    /// published run, then reports and refreshes both lists. A failed local delete only posts a
    /// notice, because the task was already submitted.
    /// </summary>
    private async Task CompletePublicationAsync(PublishTaskDraftResponse publication)
    {
        if (_disposed) return;
        HasSuggestion = false; SetPublicationPreview(null);
        if (_intakeRunId is { } publishedRunId)
        {
            try { await _local.DiscardDraftAsync(publishedRunId, _cancellation.Token); }
            catch (Exception discard) when (discard is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                if (!_disposed) AppendMessage(new ChatMessageViewModel("任务已提交，本地旧草稿清理失败，可在下次启动时手动丢弃。", false, false));
            }
        }
        // Checked again because the draft deletion awaited.
        if (_disposed) return;
        _intakeRunId = null;
        var task = publication.Task;
        AppendMessage(new ChatMessageViewModel($"已核对任务：{task.Title}。任务编号 {task.Id}，当前状态 {task.Status}。", false, false));
        SetStatus(publication.Decision == "manual_review" ? "任务已提交人工审核。" : "任务已发布。", success: true);
        await Task.WhenAll(RefreshMineAsync(), RefreshAvailableAsync());
    }

    /// <summary>
    /// Sends one supplier-side turn to the local assistant. Without a selected task the message is
    /// also a sidebar search: setting SearchQuery starts a query itself, and the second
    /// BeginAvailableQuery returns the generation this request owns.
    /// </summary>
    private async Task SendSupplierRequestAsync(string? message, Guid? selectedTaskId = null, bool confirmClaim = false, bool appendUserMessage = true)
    {
        if (_disposed) return;
        if (!string.IsNullOrWhiteSpace(message) && appendUserMessage) AppendMessage(new ChatMessageViewModel(message, true, false));
        SetStatus("正在帮你查找和整理可接任务……");
        long? searchGeneration = null;
        try
        {
            if (selectedTaskId is null) { SearchQuery = message ?? string.Empty; searchGeneration = BeginAvailableQuery(); }
            // An empty message defaults to a detail request, and history is capped at 24 turns.
            var request = new SupplierAssistantRequest(string.IsNullOrWhiteSpace(message) ? "查看这个任务详情" : message, _supplierSessionId, Surface, Slice(_supplierHistory, 24), selectedTaskId, confirmClaim);
            var response = await _local.SupplierAsync(request, _cancellation.Token);
            if (_disposed) return;
            _supplierMode = true; _supplierSessionId = response.SessionId;
            // Empty user messages are not recorded, but the reply always is, possibly as empty
            // text.
            if (!string.IsNullOrWhiteSpace(message)) _supplierHistory.Add(new("user", message));
            _supplierHistory.Add(new("assistant", response.Reply ?? string.Empty));
            AppendMessage(new ChatMessageViewModel(string.IsNullOrWhiteSpace(response.Reply) ? "我已经整理了可接任务。" : response.Reply, false, false));
            // Picking a task leaves searchGeneration null, so the comparison is false and the
            // sidebar keeps its list. A search updates the sidebar only if no newer query began.
            RenderSupplierResponse(response, updateSidebar: searchGeneration == _availableGeneration);
            SetStatus(response.Decision switch
            {
                "claimed" => "任务已接取，可以从我的任务开始执行。",
                "matches" => (response.Matches?.Count ?? 0) > 0 ? "已找到候选任务，请在对话卡片中查看详情。" : response.Reply ?? "本页没有符合条件的任务。",
                "collecting" => "请继续补充接单条件。",
                "awaiting_claim_confirmation" => "请查看任务详情并确认是否接取。",
                _ => "接单任务已更新。"
            }, success: response.Decision == "claimed");
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        { if (!_disposed) SetStatus("暂时无法整理接单需求：" + error.Message, error: true); }
    }

    private void RenderSupplierResponse(SupplierAssistantResponse response, bool updateSidebar)
    {
        // Decisions are compared ignoring case. Matches become a chat card and, when allowed, the
        // sidebar list with its paging state. A pending claim shows the detail card, and a
        // completed claim shows the work card and starts both refreshes without awaiting them.
        if (string.Equals(response.Decision, "matches", StringComparison.OrdinalIgnoreCase))
        {
            RenderSupplierMatches(response.Matches ?? []);
            if (updateSidebar)
            {
                _availableCriteria = response.ContinuationCriteria;
                SetCursor(response.NextCursor);
                RenderAvailable(response.Matches ?? []);
            }
        }
        if (string.Equals(response.Decision, "awaiting_claim_confirmation", StringComparison.OrdinalIgnoreCase) && response.SelectedTask is not null)
            RenderSupplierDetail(response.SelectedTask, (response.Checklist ?? []).Select(item => item.Label));
        if (string.Equals(response.Decision, "claimed", StringComparison.OrdinalIgnoreCase) && response.Task is not null)
        {
            RenderSupplierWork(response.Task, (response.Checklist ?? []).Select(item => item.Label));
            _ = RefreshMineAsync(); _ = RefreshAvailableAsync();
        }
    }

    private void RenderSupplierMatches(IReadOnlyList<TaskSearchMatch> matches)
    {
        // Replaces the previous match card. Each card's claim action asks the assistant for that
        // task's details rather than claiming directly.
        RemoveMessageOfType<SupplierMatchesMessageViewModel>();
        var visible = matches.Select(match => new TaskCardViewModel(match.Task, new TaskCardContext
        {
            ActorId = _actorId,
            OpenDetail = _navigator.OpenTaskDetail,
            Claim = task => SendSupplierRequestAsync("查看这个任务详情", task.Id),
            ClaimText = "查看详情并接取",
            Match = match
        })).ToList();
        Messages.Add(new SupplierMatchesMessageViewModel(visible));
    }

    private void RenderSupplierDetail(TaskResponse task, IEnumerable<string> checklist)
    {
        RemoveMessageOfType<SupplierDetailMessageViewModel>();
        // Confirming on the detail card sends confirmClaim true for that task.
        Messages.Add(new SupplierDetailMessageViewModel(task, checklist, () => SendSupplierRequestAsync("确认接取这个任务", task.Id, confirmClaim: true)));
    }

    private void RenderSupplierWork(TaskResponse task, IEnumerable<string> checklist)
    {
        RemoveMessageOfType<SupplierWorkMessageViewModel>();
        Messages.Add(new SupplierWorkMessageViewModel(task, checklist, () => _navigator.OpenTaskDetail(task.Id)));
    }

    /// <summary>
    /// Rebuilds the own-task list. A cancellation caused by Dispose is ignored, and API or network
    /// failures empty the list and show the error text in its place.
    /// </summary>
    private async Task RefreshMineAsync()
    {
        if (_refreshingMine || _disposed) return;
        _refreshingMine = true;
        try
        {
            var tasks = await _client.ListMineAsync(_cancellation.Token);
            if (_disposed) return;
            MyTasks.Clear();
            foreach (var task in tasks) MyTasks.Add(new(task, CreateContext()));
            MyTasksEmptyText = "当前身份还没有自己的任务。";
            HasMyTasks = MyTasks.Count > 0;
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException)
        { if (_disposed) return; MyTasks.Clear(); HasMyTasks = false; MyTasksEmptyText = error.Message; }
        finally { _refreshingMine = false; }
    }

    private async Task RefreshAvailableAsync()
    {
        if (_refreshingAvailable || _disposed) return;
        _refreshingAvailable = true;
        // Starts a new query, which also ends paging. Results are wrapped as matches with score 0
        // and no reasons or gaps, so RenderAvailable attaches no match details.
        var generation = BeginAvailableQuery();
        try
        {
            var tasks = await _client.ListAvailableAsync(_cancellation.Token);
            if (_disposed || generation != _availableGeneration) return;
            RenderAvailable(tasks.Select(task => new TaskSearchMatch(task, 0, [], [])));
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            if (_disposed || generation != _availableGeneration) return;
            AvailableTasksEmptyText = "无法刷新可接取任务，请重试。";
            // The error status is raised only when older cards are still visible; otherwise the
            // empty text alone shows the failure.
            if (HasAvailableTasks) SetStatus(AvailableTasksEmptyText, error: true);
        }
        finally { _refreshingAvailable = false; }
    }

    private void RenderAvailable(IEnumerable<TaskSearchMatch> items, bool append = false)
    {
        // Hides tasks the actor requested or already holds an assignment on. When appending, tasks
        // already listed are skipped, so a task returned on two pages shows once.
        var visibleItems = items.Where(item => !string.Equals(item.Task.RequesterId, _actorId, StringComparison.Ordinal))
            .Where(item => !item.Task.Assignments.Any(assignment => string.Equals(assignment.SupplierId, _actorId, StringComparison.Ordinal))).ToList();
        if (!append) AvailableTasks.Clear();
        foreach (var item in visibleItems)
        {
            if (AvailableTasks.Any(existing => existing.Id == item.Task.Id)) continue;
            // The claim label follows the claim mode, compared in lower case, and unknown or
            // missing modes use the plain claim label.
            AvailableTasks.Add(new TaskCardViewModel(item.Task, new() { ActorId = _actorId, OpenDetail = _navigator.OpenTaskDetail, Claim = task => SendSupplierRequestAsync("查看这个任务详情", task.Id), ClaimText = item.Task.ClaimPolicy?.Mode?.ToLowerInvariant() switch { "apply" => "查看详情并报名", "contest" => "查看详情并参与比稿", _ => "查看详情并接取" }, Match = item.Reasons.Count > 0 || item.Gaps.Count > 0 ? item : null }));
        }
        HasAvailableTasks = AvailableTasks.Count > 0;
        // The empty text depends on whether more pages remain.
        AvailableTasksEmptyText = HasMoreAvailable ? "本页没有符合条件的任务，可以继续查找。" : "没有找到符合条件的任务。";
    }

    private async Task SearchAvailableAsync()
    {
        if (_disposed) return;
        var query = SearchQuery.Trim();
        // A blank query falls back to the plain available list. Otherwise the local search result
        // is kept only if no newer query started.
        if (string.IsNullOrWhiteSpace(query)) { await RefreshAvailableAsync(); return; }
        SetStatus("正在按你的描述查找任务……");
        var generation = BeginAvailableQuery();
        try
        {
            var result = await _local.SearchAsync(query, _cancellation.Token);
            if (_disposed || generation != _availableGeneration) return;
            _availableCriteria = result.ContinuationCriteria; SetCursor(result.NextCursor);
            RenderAvailable(result.Items ?? []);
            SetStatus($"已找到 {AvailableTasks.Count} 个符合条件的任务。", success: true);
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        { if (!_disposed && generation == _availableGeneration) SetStatus("暂时无法按描述查找任务：" + error.Message, error: true); }
    }

    /// <summary>
    /// Own-task cards show the task id and open the detail, with no claim action.
    /// </summary>
    private TaskCardContext CreateContext() => new()
    {
        ActorId = _actorId,
        OpenDetail = _navigator.OpenTaskDetail,
        ShowTaskId = true
    };

    public void Dispose()
    {
        // Calling it again does nothing. After the token is cancelled, pending awaits end, and the
        // continuations here check _disposed before touching state.
        if (_disposed) return;
        _disposed = true;
        _mineRefreshTimer.Stop(); _cancellation.Cancel(); _cancellation.Dispose();
    }

    /// <summary>
    /// Changes refresh every draft-related command, because restore and discard depend on this
    /// flag.
    /// </summary>
    public bool HasRestorableDraft { get => _hasRestorableDraft; private set { if (SetProperty(ref _hasRestorableDraft, value)) RefreshDraftCommands(); } }
    public string RestorableDraftSummary => _restorableDraft is not { } draft ? string.Empty : $"发现本机未完成草稿 · {draft.TaskTypeKey ?? "任务"} · {draft.UpdatedAt.ToLocalTime():yyyy/MM/dd HH:mm}";
    public AsyncRelayCommand RestoreDraftCommand { get; private set; } = null!;
    public AsyncRelayCommand DiscardSavedDraftCommand { get; private set; } = null!;

    private void InitializeDraftRestoration()
    {
        // Restore and discard run through ChangeDraftAsync, so they block other conversation
        // changes while working. Discarding removes only the local copy.
        RestoreDraftCommand = new(() => ChangeDraftAsync(RestoreDraftAsync), () => CanChangeConversation && HasRestorableDraft);
        DiscardSavedDraftCommand = new(() => ChangeDraftAsync(async () =>
        {
            if (_restorableDraft is not { } draft) return;
            await _local.DiscardDraftAsync(draft.Id, _cancellation.Token);
            if (_disposed) return;
            _restorableDraft = null; HasRestorableDraft = false; SetStatus("已清除本机保存的草稿，未修改云端任务。");
        }), () => CanChangeConversation && HasRestorableDraft);
        // The busy flags are plain fields, so each raise of CanChangeConversation refreshes every
        // gated command here.
        PropertyChanged += (_, args) => { if (args.PropertyName == nameof(CanChangeConversation)) RefreshDraftCommands(); };
    }

    private void RefreshDraftCommands()
    {
        RestoreDraftCommand.RaiseCanExecuteChanged(); DiscardSavedDraftCommand.RaiseCanExecuteChanged(); ClearDraftCommand.RaiseCanExecuteChanged(); NewConversationCommand.RaiseCanExecuteChanged(); NewTopicCommand.RaiseCanExecuteChanged(); SendCommand.RaiseCanExecuteChanged(); PublishCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Sets _changingDraft around a draft operation and clears it in finally, so a failure reported
    /// through HandleAssistantError re-enables the commands.
    /// </summary>
    private async Task ChangeDraftAsync(Func<Task> change)
    {
        if (!CanChangeConversation) return;
        _changingDraft = true; OnPropertyChanged(nameof(CanChangeConversation));
        try { await change(); }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException or InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { if (!_disposed) HandleAssistantError(error); }
        finally { _changingDraft = false; OnPropertyChanged(nameof(CanChangeConversation)); }
    }

    private async Task DiscoverDraftAsync()
    {
        try
        {
            var draft = await _local.LoadLatestDraftAsync(_cancellation.Token); if (_disposed) return;
            // A saved draft with the same id as the run already in use is not offered again.
            _restorableDraft = draft?.Id == _intakeRunId ? null : draft;
            HasRestorableDraft = _restorableDraft is not null; OnPropertyChanged(nameof(RestorableDraftSummary));
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { if (!_disposed) SetStatus("读取本地草稿失败：" + error.Message, error: true); }
    }

    /// <summary>
    /// If recovery returns a completed publication for this draft, it is finished through
    /// CompletePublicationAsync instead of being reopened.
    /// </summary>
    private async Task RestoreDraftAsync()
    {
        var draft = _restorableDraft; if (draft is null) return;
        var completed = await _local.RecoverPublicationAsync(draft.Id, _cancellation.Token); if (_disposed) return;
        if (completed is not null)
        {
            _intakeRunId = draft.Id; _restorableDraft = null; HasRestorableDraft = false;
            await CompletePublicationAsync(completed);
            return;
        }
        var templates = await _client.GetTaskTemplatesAsync(_cancellation.Token); if (_disposed) return;
        // ClearDraft runs first because it nulls _intakeRunId and issues a new ConversationId.
        // Both are then taken from the draft, falling back to the run id without dashes when no
        // conversation id was stored.
        ClearDraft(false); _intakeRunId = draft.Id; ConversationId = draft.ConversationId ?? draft.Id.ToString("N");
        _conversationHistory.AddRange(draft.Turns ?? []);
        // All saved turns return to the chat history for the assistant, but only the last eight
        // are shown.
        foreach (var turn in (draft.Turns ?? []).TakeLast(8)) AppendMessage(new ChatMessageViewModel(turn.Content, turn.Role == "user", false));
        // Follow-up questions are rebuilt from the template whose key matches the draft's type,
        // for fields listed in MissingFields ignoring case. With no match or no missing field, no
        // card is added.
        if (templates.SingleOrDefault(item => item.Key == draft.TaskTypeKey) is { } fields && fields.Schema.Fields.Where(field => draft.MissingFields.Contains(field.Key, StringComparer.OrdinalIgnoreCase)).Select(field => new InteractionStep(field.Key, field.Key, field.InputType, field.Label, field.Options ?? [], field.Required, true)).ToArray() is { Length: > 0 } steps)
            Messages.Add(new FollowUpMessageViewModel(steps, answer => SendAsync(answer), (message, error) => SetStatus(message, error)));
        _restorableDraft = null; HasRestorableDraft = false; OnPropertyChanged(nameof(ConversationId));
        AppendMessage(new ChatMessageViewModel("本地草稿和最近对话已恢复。请继续补充或核对需求；恢复过程不会发布任务或重放任何操作。", false, false));
        SetStatus("草稿已恢复，请继续对话整理并审阅发布卡片。", success: true);
    }

    private async Task DiscardCurrentDraftAsync()
    {
        // Deletes the stored run when there is one, then clears the editor with a notice. If the
        // deletion throws, ClearDraft does not run and ChangeDraftAsync reports the error.
        if (_intakeRunId is { } runId) await _local.DiscardDraftAsync(runId, _cancellation.Token);
        if (!_disposed) ClearDraft(true);
    }
}
