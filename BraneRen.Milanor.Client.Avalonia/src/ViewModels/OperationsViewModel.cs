/*
 * Backs an operations console page covering accounts and permissions, withdrawal requests and
 * rules, model configuration, templates, announcements, rewards, agent usage, tasks, human
 * actions, audit and outbox. LoadAsync runs first: it verifies access and capabilities for the
 * current actor, fills _actions and moves the page to Allowed. Data commands then pass the private
 * RunAsync, which refuses unless access is allowed, and then Require for a permission. Mutations
 * also pass Confirm, which consumes the one-shot ConfirmChange tick, and send idempotency keys
 * from OperationKey that survive retries until an Edit clears them. Withdrawal rules keep their
 * own confirmation, revision, session binding and pending save.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public sealed class OperationsViewModel : BusinessPageViewModel
{
    /// <summary>
    /// Editor and selection state for the account, withdrawal-review and content sections. Most
    /// literal defaults here are the same values ResetAccountData and ResetContentData write back,
    /// so change both places together.
    /// </summary>
    private OperationsRow? _selectedActor;
    private OperationsRow? _selectedWithdrawal;
    private string _actorQuery = string.Empty;
    private string _newActorId = string.Empty;
    private string _actorPassword = string.Empty;
    private string _actorRole = "User";
    private bool _actorActive = true;
    private string _permission = "ViewOperations";
    private bool _permissionGranted;
    private string _withdrawalStatus = "Pending";
    private string _withdrawalNote = string.Empty;
    private BusinessAgentConfigurationResponse? _configuration;
    private bool _clearApiKey;
    private OperationsRow? _selectedTemplate;
    private OperationsRow? _selectedMessage;
    private OperationsRow? _selectedReward;
    private string _provider = "OpenAICompatible";
    private string _modelBaseUrl = string.Empty;
    private string _model = string.Empty;
    private string _apiKey = string.Empty;
    private string _systemPrompt = string.Empty;
    /// <summary>
    /// Holds JSON text for a string-to-string object; "{}" is the empty object, which
    /// SaveConfigurationCommand deserializes to an empty dictionary.
    /// </summary>
    private string _purposePrompts = "{}";
    private string _modelStatus = "尚未读取模型配置。";
    private int _timeout = 45;
    private string _templateKey = "generic";
    private string _templateName = string.Empty;
    /// <summary>
    /// Starting template JSON for the editor. ResetContentData writes the identical text back, and
    /// SaveTemplateCommand deserializes whatever is here into a TaskTemplateDocument.
    /// </summary>
    private string _templateSchema = "{\n  \"modality\": \"remote\",\n  \"fields\": [],\n  \"delivery\": [],\n  \"workflow\": []\n}";
    private bool _publishTemplate = true;
    private string _messageTitle = string.Empty;
    private string _messageBody = string.Empty;
    private string _messageLevel = "info";
    private string _messageAudience = "all";
    private string _messageExpiry = string.Empty;
    private string _rewardEvent = "PublishTask";
    private string _rewardTitle = string.Empty;
    private string _rewardAmount = "0";
    private string _rewardCurrency = "CNY";
    private string _grantActor = string.Empty;
    private string _grantEvent = string.Empty;
    private bool _rewardEnabled = true;
    /// <summary>
    /// _grantPage is 1-based and _grantTotal is the server total from the last grant read. Together
    /// they decide whether Previous and Next move, with a fixed page size of 20.
    /// </summary>
    private int _grantPage = 1;
    private int _grantTotal;
    private string _rewardSummary = string.Empty;
    private string _usageSummary = string.Empty;
    private string _usageActor = string.Empty;
    private bool _onlyUnassigned;
    private bool _confirmChange;
    private bool _canManageAccess;
    /// <summary>
    /// Written only through SetPageState, which also raises change notices for every property
    /// derived from it.
    /// </summary>
    private OperationsPageState _pageState;
    private bool _hasLoadedData;
    private bool _includeProcessed;
    private OperationsRow? _selectedAudit;
    public OperationsRow? SelectedActor
    {
        get => _selectedActor;
        set
        {
            Edit(ref _selectedActor, value);
            // Selecting another actor drops the previous actor's permission rows and any typed
            // password, so neither is applied to the new selection. ActorPassword, ActorRole and
            // ActorActive go through Edit, so each reselection also clears ConfirmChange and the
            // cached operation keys.
            ActorPermissions.Clear(); ActorPassword = string.Empty;
            // Role and active flag are copied from the selected summary, so UpdateActorCommand
            // starts from the server values. A null or non-actor row leaves the previous values in
            // place.
            if (value?.Item is ActorSummaryResponse actor) { ActorRole = actor.Role; ActorActive = actor.IsActive; }
            OnPropertyChanged(nameof(ActorDetail));
        }
    }
    public OperationsRow? SelectedWithdrawal { get => _selectedWithdrawal; set { Edit(ref _selectedWithdrawal, value); OnPropertyChanged(nameof(WithdrawalDetail)); } }
    public string ActorDetail => SelectedActor?.Detail ?? "选择用户可查看资料、角色、状态、任务统计、权限和创建人。";
    public string WithdrawalDetail => SelectedWithdrawal?.Detail ?? "选择待审核提现，核对金额和收款信息。只有已经完成线下付款后才登记已支付。";

    public ObservableCollection<OperationsRow> Actors { get; } = [];
    public ObservableCollection<OperationsRow> ActorPermissions { get; } = [];
    public ObservableCollection<OperationsRow> WithdrawalRequests { get; } = [];
    public IReadOnlyList<string> Roles { get; } = ["User", "Operator", "Admin", "SuperAdmin"];
    public IReadOnlyList<string> PermissionNames { get; } = [
        "CreateTask", "ViewTask", "StartClarification", "ConfirmVersion", "UpdateTask", "AssignSupplier", "ClaimTask", "ConfirmEngagement", "SubmitDelivery", "PrecheckDelivery", "AcceptTask", "OpenDispute", "ResolveDispute", "CloseTask", "CancelTask",
        "ViewOperations", "ViewOperationsPage", "ManageActors", "ViewAudit", "ViewBusinessAgentConfiguration", "ManageBusinessAgentConfiguration", "ManageAssignments", "SettleReward", "ReleaseAssignment", "ManageSystemMessages", "ReviewTask", "RespondDispute", "ManagePlatformRewards", "ManageWithdrawalRules"
    ];
    /// <summary>
    /// The empty entry means no filter: LoadWithdrawalsCoreAsync keeps every request when
    /// WithdrawalStatus is empty.
    /// </summary>
    public IReadOnlyList<string> WithdrawalStatuses { get; } = ["Pending", "Paid", "Rejected", ""];
    public ObservableCollection<OperationsRow> Templates { get; } = [];
    public ObservableCollection<OperationsRow> Messages { get; } = [];
    public ObservableCollection<OperationsRow> RewardRules { get; } = [];
    public ObservableCollection<OperationsRow> RewardGrants { get; } = [];
    public ObservableCollection<OperationsRow> UsageBuckets { get; } = [];
    public ObservableCollection<OperationsRow> UsageDaily { get; } = [];
    public ObservableCollection<OperationsRow> UsageActors { get; } = [];
    public ObservableCollection<OperationsRow> UsageRuns { get; } = [];
    public IReadOnlyList<string> MessageLevels { get; } = ["info", "warning", "success"];
    public IReadOnlyList<string> MessageAudiences { get; } = ["all", "role:User", "role:Operator", "role:Admin", "role:SuperAdmin"];
    public IReadOnlyList<string> RewardEvents { get; } = ["PublishTask", "ClaimTask", "CompleteTask"];
    /// <summary>
    /// Filter inputs such as ActorQuery and WithdrawalStatus use SetProperty rather than Edit, so
    /// changing a filter keeps the confirmation tick and operation keys. Values that feed a
    /// mutation use Edit, which resets both.
    /// </summary>
    public string ActorQuery { get => _actorQuery; set => SetProperty(ref _actorQuery, value); }
    public string NewActorId { get => _newActorId; set => Edit(ref _newActorId, value); }
    public string ActorPassword { get => _actorPassword; set => Edit(ref _actorPassword, value); }
    public string ActorRole { get => _actorRole; set => Edit(ref _actorRole, value); }
    public bool ActorActive { get => _actorActive; set => Edit(ref _actorActive, value); }
    public string Permission { get => _permission; set => Edit(ref _permission, value); }
    public bool PermissionGranted { get => _permissionGranted; set => Edit(ref _permissionGranted, value); }
    public string WithdrawalStatus { get => _withdrawalStatus; set => SetProperty(ref _withdrawalStatus, value); }
    public string WithdrawalNote { get => _withdrawalNote; set => Edit(ref _withdrawalNote, value); }
    /// <summary>
    /// These null! placeholders are replaced by InitializeUsers before the constructor returns.
    /// </summary>
    public AsyncRelayCommand LoadActorsCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateActorCommand { get; private set; } = null!;
    public AsyncRelayCommand UpdateActorCommand { get; private set; } = null!;
    public AsyncRelayCommand DeleteActorCommand { get; private set; } = null!;
    public AsyncRelayCommand ResetPasswordCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadPermissionsCommand { get; private set; } = null!;
    public AsyncRelayCommand SetPermissionCommand { get; private set; } = null!;
    public AsyncRelayCommand GrantOperationsCommand { get; private set; } = null!;
    public AsyncRelayCommand RevokeOperationsCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadWithdrawalsCommand { get; private set; } = null!;
    public AsyncRelayCommand ApproveWithdrawalCommand { get; private set; } = null!;
    public AsyncRelayCommand RejectWithdrawalCommand { get; private set; } = null!;

    /// <summary>
    /// Wires the account and withdrawal-review commands. Each mutation follows one order: validate
    /// local input, Confirm the permission, call the client with a key from OperationKey, then
    /// reload the affected list and Report. An ArgumentException thrown during validation stops the
    /// sequence before any request is sent.
    /// </summary>
    private void InitializeUsers()
    {
        LoadActorsCommand = new AsyncRelayCommand(() => RunAsync(LoadActorsCoreAsync));
        CreateActorCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // Both fields are checked before Confirm, so a missing value does not use up the
            // confirmation tick.
            if (string.IsNullOrWhiteSpace(NewActorId) || string.IsNullOrWhiteSpace(ActorPassword))
            {
                throw new ArgumentException("请填写新账号和初始密码。");
            }
            Confirm("ManageActors");
            // The id is trimmed, but the password is sent exactly as typed.
            await Client.CreateActorAsync(
                new CreateActorRequest(NewActorId.Trim(), ActorRole, ActorPassword),
                OperationKey("create-actor"), Token).ConfigureAwait(true);
            // Blanking the password goes through Edit, which also clears ConfirmChange and the
            // cached keys. A second create therefore needs a new tick and gets a new key.
            ActorPassword = string.Empty;
            await LoadActorsCoreAsync().ConfigureAwait(true);
            Report("用户已创建。", false);
        }));
        UpdateActorCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // ActorId throws before Confirm when nothing is selected, leaving the tick in place.
            var actor = ActorId();
            Confirm("ManageActors");
            await Client.UpdateActorAsync(actor, new UpdateActorRequest(ActorRole, ActorActive),
                OperationKey("update-actor"), Token).ConfigureAwait(true);
            await LoadActorsCoreAsync().ConfigureAwait(true);
            Report("用户角色和状态已更新。", false);
        }));
        DeleteActorCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var actor = ActorId();
            Confirm("ManageActors");
            await Client.DeleteActorAsync(actor, OperationKey("delete-actor"), Token).ConfigureAwait(true);
            // The selection is cleared before the reload because the deleted row will not return.
            SelectedActor = null;
            await LoadActorsCoreAsync().ConfigureAwait(true);
            Report("无业务和资金记录的账号已删除。", false);
        }));
        ResetPasswordCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var actor = ActorId();
            if (string.IsNullOrWhiteSpace(ActorPassword)) { throw new ArgumentException("请填写新密码。"); }
            Confirm("ManageActors");
            await Client.ResetActorPasswordAsync(actor, ActorPassword, OperationKey("reset-password"), Token).ConfigureAwait(true);
            // Blanking the password here also resets ConfirmChange and the operation keys through
            // Edit. Unlike the other actor commands, this one does not reload the actor list.
            ActorPassword = string.Empty;
            Report("密码已重置。", false);
        }));
        LoadPermissionsCommand = new AsyncRelayCommand(() => RunAsync(LoadPermissionsCoreAsync));
        SetPermissionCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var actor = ActorId();
            if (string.IsNullOrWhiteSpace(Permission)) { throw new ArgumentException("请选择权限。"); }
            Confirm("ManageActors");
            // PermissionGranted chooses between an explicit grant and an explicit deny;
            // LoadPermissionsCoreAsync shows each such row.
            await Client.SetActorPermissionAsync(actor, Permission, PermissionGranted,
                OperationKey("permission"), Token).ConfigureAwait(true);
            await LoadPermissionsCoreAsync().ConfigureAwait(true);
            Report("指定权限已更新。", false);
        }));
        // Both directions share SetOperationsAccessAsync, which writes two permissions in
        // sequence.
        GrantOperationsCommand = new AsyncRelayCommand(() => SetOperationsAccessAsync(true));
        RevokeOperationsCommand = new AsyncRelayCommand(() => SetOperationsAccessAsync(false));
        LoadWithdrawalsCommand = new AsyncRelayCommand(() => RunAsync(LoadWithdrawalsCoreAsync));
        // Approve and reject share ReviewWithdrawalCoreAsync, which already wraps itself in
        // RunAsync.
        ApproveWithdrawalCommand = new AsyncRelayCommand(() => ReviewWithdrawalCoreAsync(true));
        RejectWithdrawalCommand = new AsyncRelayCommand(() => ReviewWithdrawalCoreAsync(false));
    }

    /// <summary>
    /// Returns the id of the selected actor row. It throws ArgumentException when nothing is
    /// selected or the row holds something other than an actor summary.
    /// </summary>
    private string ActorId() => (SelectedActor?.Item as ActorSummaryResponse)?.Id
                                ?? throw new ArgumentException("请选择用户。");

    private async Task LoadActorsCoreAsync()
    {
        Require("ManageActors");
        var actors = await Client.GetOperationsActorsAsync(Token).ConfigureAwait(true);
        // Filtering happens on the client after the full list is fetched. An empty or blank query
        // keeps every actor; otherwise a case-insensitive substring match on Id or DisplayName
        // keeps the row. For example, query "ad" keeps Id "admin01" and any DisplayName containing
        // "AD". A null DisplayName can match only through Id.
        Replace(Actors, actors.Where(actor => string.IsNullOrWhiteSpace(ActorQuery)
            || actor.Id.Contains(ActorQuery, StringComparison.OrdinalIgnoreCase)
            || (actor.DisplayName?.Contains(ActorQuery, StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(actor => new OperationsRow(actor.Id, $"{actor.DisplayName ?? actor.Id} · {actor.Role} · {(actor.IsActive ? "启用" : "停用")}",
                $"账号 {actor.Id}\n创建于 {actor.CreatedAt.ToLocalTime():yyyy/MM/dd HH:mm} · 创建人 {actor.CreatedBy}\n发布 {actor.PublishedTaskCount} · 活动任务 {actor.ActiveTaskCount} · 完成 {actor.CompletedTaskCount}\n运营入口 {(actor.OperationsAccess ? "已开放" : "未开放")}", actor)));
    }

    /// <summary>
    /// Needs a selected actor, since ActorId throws otherwise. The rows list each permission the
    /// server reports as explicitly granted or denied.
    /// </summary>
    private async Task LoadPermissionsCoreAsync()
    {
        Require("ManageActors");
        var permissions = await Client.GetActorPermissionsAsync(ActorId(), Token).ConfigureAwait(true);
        Replace(ActorPermissions, permissions.Select(item => new OperationsRow(item.Permission, item.Permission,
            item.Granted ? "明确授予" : "明确拒绝", item)));
    }

    /// <summary>
    /// Grants or revokes both the page permission and the data permission for the selected actor,
    /// in that order, as two separate requests. CanManageAccess comes from the last successful
    /// LoadAsync. The cancellation token, operator id, access token and both keys are captured
    /// before the first request, so later checks compare against the session that started the
    /// change.
    /// </summary>
    private Task SetOperationsAccessAsync(bool granted) => RunAsync(async () =>
    {
        var actor = ActorId();
        if (!CanManageAccess) { throw new ArgumentException("当前账号不能授予或收回运营入口权限。"); }
        Confirm("ManageActors");
        var token = Token;
        var operatorId = Client.ActorId;
        var accessToken = Client.AccessToken;
        // The two cache names give the writes distinct keys. A retry without edits reuses both, so
        // the first write is resent with its earlier key.
        var pageKey = OperationKey("operations-page");
        var dataKey = OperationKey("operations-data");
        await Client.SetActorPermissionAsync(actor, "ViewOperationsPage", granted, pageKey, token)
            .ConfigureAwait(true);
        // If the session was cancelled or replaced after the page permission was written, the
        // method stops silently instead of reloading lists that may now belong to another account.
        if (IsStale()) { return; }
        try
        {
            await Client.SetActorPermissionAsync(actor, "ViewOperations", granted, dataKey, token)
                .ConfigureAwait(true);
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or OperationCanceledException)
        {
            // Only failures of the second write reach this point, and by then the page permission
            // has already changed. The error is rethrown with code operations_access_partial,
            // keeping the original status, or 503 when the failure carried none (transport error
            // or cancellation).
            var wrapped = error as MilanorApiException;
            throw new MilanorApiException("运营入口权限已更新，但运营数据权限未完成。请重新读取用户权限并补齐。" + error.Message,
                wrapped?.StatusCode ?? 503, "operations_access_partial");
        }
        if (IsStale()) { return; }
        await LoadActorsCoreAsync().ConfigureAwait(true);
        // The list clears its selection when the rows are replaced, so the same user is selected
        // again before their permissions are read.
        SelectedActor = Actors.FirstOrDefault(row => row.Id == actor);
        await LoadPermissionsCoreAsync().ConfigureAwait(true);
        Report(granted ? "运营入口和数据权限均已开通。" : "运营入口和数据权限均已收回。", false);

        // True when the captured token was cancelled, or when the client's actor or access token
        // differs from the values captured at the start.
        bool IsStale() => token.IsCancellationRequested || Client.ActorId != operatorId || Client.AccessToken != accessToken;
    });

    private async Task LoadWithdrawalsCoreAsync()
    {
        Require("ViewOperations");
        var requests = await Client.GetOperationsWithdrawalsAsync(Token).ConfigureAwait(true);
        // Requests are filtered by WithdrawalStatus unless it is empty. Pending requests then come
        // first, and each group is newest first. With an empty filter, for example, a Paid request
        // from today sorts after a Pending request from last week.
        Replace(WithdrawalRequests, requests.Where(item => string.IsNullOrEmpty(WithdrawalStatus) || item.Status == WithdrawalStatus)
            .OrderBy(item => item.Status == "Pending" ? 0 : 1).ThenByDescending(item => item.RequestedAt)
            .Select(item => new OperationsRow(item.Id.ToString(),
                $"{item.ActorId} · {item.Amount:0.00} CNY · {WalletDisplay.Withdrawal(item.Status)}",
                $"申请 {item.Id}\n时间 {item.RequestedAt.ToLocalTime():yyyy/MM/dd HH:mm}\n收款备注 {item.AccountNote}\n处理人 {item.ReviewerId} · {item.ReviewedAt}\n审核说明 {item.ReviewNote}", item)));
    }

    /// <summary>
    /// Approving records an offline payout; rejecting requires a note. Both need the row's loaded
    /// status to be Pending, which reflects the last list read rather than the server's current
    /// state. Confirmation is tied to the ViewOperations permission, and the note is trimmed before
    /// sending.
    /// </summary>
    private Task ReviewWithdrawalCoreAsync(bool approve) => RunAsync(async () =>
    {
        var item = SelectedWithdrawal?.Item as WithdrawalResponse ?? throw new ArgumentException("请选择提现申请。");
        if (item.Status != "Pending") { throw new ArgumentException("这笔提现已处理，请刷新列表。"); }
        if (!approve && string.IsNullOrWhiteSpace(WithdrawalNote)) { throw new ArgumentException("驳回提现需填写原因。"); }
        Confirm("ViewOperations");
        await Client.ReviewWithdrawalAsync(item.Id, new WithdrawalReviewRequest(approve, WithdrawalNote.Trim()),
            OperationKey("withdrawal-review"), Token).ConfigureAwait(true);
        // The selection is cleared first so the detail text never describes a row the reload may
        // drop under the Pending filter.
        SelectedWithdrawal = null;
        await LoadWithdrawalsCoreAsync().ConfigureAwait(true);
        Report(approve ? "已登记线下付款，状态为已支付。" : "已驳回提现。", false);
    });

    /// <summary>
    /// Returns account and withdrawal-review state to the field defaults. Setting SelectedActor to
    /// null runs its setter, which clears ActorPermissions again. The Edit-backed setters also
    /// clear ConfirmChange and the operation keys.
    /// </summary>
    private void ResetAccountData()
    {
        Actors.Clear(); ActorPermissions.Clear(); WithdrawalRequests.Clear();
        SelectedActor = null; SelectedWithdrawal = null;
        ActorQuery = string.Empty; NewActorId = string.Empty; ActorPassword = string.Empty;
        ActorRole = "User"; ActorActive = true; Permission = "ViewOperations"; PermissionGranted = false;
        WithdrawalStatus = "Pending"; WithdrawalNote = string.Empty;
    }

    public OperationsRow? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            Edit(ref _selectedTemplate, value);
            // Selecting a template copies its key, name and schema into the editors, so
            // SaveTemplateCommand submits an edited copy under the same key. The schema is
            // reserialized with JsonOptions, so its indentation comes from those options rather
            // than the server.
            if (value?.Item is TaskTemplateResponse template)
            {
                TemplateKey = template.Key; TemplateName = template.Name;
                TemplateSchema = JsonSerializer.Serialize(template.Schema, JsonOptions);
            }
        }
    }

    public OperationsRow? SelectedMessage { get => _selectedMessage; set { Edit(ref _selectedMessage, value); OnPropertyChanged(nameof(MessageDetail)); } }
    public string MessageDetail => SelectedMessage?.Detail ?? "选择公告可查看完整内容和有效期。";
    public OperationsRow? SelectedReward
    {
        get => _selectedReward;
        set
        {
            Edit(ref _selectedReward, value);
            if (value?.Item is PlatformRewardRuleResponse rule)
            {
                RewardEvent = rule.EventType; RewardTitle = rule.Title;
                // The amount is written with the current culture, which is also the culture
                // SaveRewardCommand parses with, so an unedited value reads back unchanged. Under
                // a culture with a comma decimal separator, for example, 12.5 shows as "12,5".
                RewardAmount = rule.Amount.ToString(CultureInfo.CurrentCulture);
                RewardCurrency = rule.Currency; RewardEnabled = rule.Enabled;
            }
        }
    }
    /// <summary>
    /// Model configuration editors. ApiKey never shows a stored key: ApplyConfiguration blanks it,
    /// and an empty value is sent as null.
    /// </summary>
    public string Provider { get => _provider; set => Edit(ref _provider, value); }
    public string ModelBaseUrl { get => _modelBaseUrl; set => Edit(ref _modelBaseUrl, value); }
    public string Model { get => _model; set => Edit(ref _model, value); }
    public string ApiKey { get => _apiKey; set => Edit(ref _apiKey, value); }
    public int TimeoutSeconds { get => _timeout; set => Edit(ref _timeout, value); }
    public bool ClearApiKey { get => _clearApiKey; set => Edit(ref _clearApiKey, value); }
    public string SystemPrompt { get => _systemPrompt; set => Edit(ref _systemPrompt, value); }
    public string PurposePrompts { get => _purposePrompts; set => Edit(ref _purposePrompts, value); }
    /// <summary>
    /// Status and summary texts have private setters that use SetProperty, so updating them never
    /// drops the confirmation tick.
    /// </summary>
    public string ModelStatus { get => _modelStatus; private set => SetProperty(ref _modelStatus, value); }
    public string TemplateKey { get => _templateKey; set => Edit(ref _templateKey, value); }
    public string TemplateName { get => _templateName; set => Edit(ref _templateName, value); }
    public string TemplateSchema { get => _templateSchema; set => Edit(ref _templateSchema, value); }
    public bool PublishTemplate { get => _publishTemplate; set => Edit(ref _publishTemplate, value); }
    public string MessageTitle { get => _messageTitle; set => Edit(ref _messageTitle, value); }
    public string MessageBody { get => _messageBody; set => Edit(ref _messageBody, value); }
    public string MessageLevel { get => _messageLevel; set => Edit(ref _messageLevel, value); }
    public string MessageAudience { get => _messageAudience; set => Edit(ref _messageAudience, value); }
    public string MessageExpiry { get => _messageExpiry; set => Edit(ref _messageExpiry, value); }
    public string RewardEvent { get => _rewardEvent; set => Edit(ref _rewardEvent, value); }
    public string RewardTitle { get => _rewardTitle; set => Edit(ref _rewardTitle, value); }
    public string RewardAmount { get => _rewardAmount; set => Edit(ref _rewardAmount, value); }
    public string RewardCurrency { get => _rewardCurrency; set => Edit(ref _rewardCurrency, value); }
    public bool RewardEnabled { get => _rewardEnabled; set => Edit(ref _rewardEnabled, value); }
    /// <summary>
    /// Grant and usage filters use SetProperty, so changing them keeps the confirmation tick and
    /// operation keys.
    /// </summary>
    public string GrantActor { get => _grantActor; set => SetProperty(ref _grantActor, value); }
    public string GrantEvent { get => _grantEvent; set => SetProperty(ref _grantEvent, value); }
    public string RewardSummary { get => _rewardSummary; private set => SetProperty(ref _rewardSummary, value); }
    public string UsageSummary { get => _usageSummary; private set => SetProperty(ref _usageSummary, value); }
    public string UsageActor { get => _usageActor; set => SetProperty(ref _usageActor, value); }
    public bool OnlyUnassigned { get => _onlyUnassigned; set => SetProperty(ref _onlyUnassigned, value); }
    /// <summary>
    /// These placeholders are assigned by InitializeContent during construction.
    /// </summary>
    public AsyncRelayCommand LoadConfigurationCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveConfigurationCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadTemplatesCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveTemplateCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadMessagesCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateMessageCommand { get; private set; } = null!;
    public AsyncRelayCommand DeactivateMessageCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadRewardsCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveRewardCommand { get; private set; } = null!;
    public AsyncRelayCommand ToggleRewardCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadGrantsCommand { get; private set; } = null!;
    public AsyncRelayCommand PreviousGrantsCommand { get; private set; } = null!;
    public AsyncRelayCommand NextGrantsCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadUsageCommand { get; private set; } = null!;

    /// <summary>
    /// Wires configuration, template, announcement, reward, grant and usage commands. Configuration
    /// uses optimistic concurrency: a save carries the revision from the last ApplyConfiguration,
    /// and a 409 forgets that revision.
    /// </summary>
    private void InitializeContent()
    {
        LoadConfigurationCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            Require("ViewBusinessAgentConfiguration");
            ApplyConfiguration(await Client.GetBusinessAgentConfigurationAsync(Token).ConfigureAwait(true));
        }));
        SaveConfigurationCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // A save needs a loaded configuration because its Revision is sent with the request.
            // After a 409 this field is null, which forces a reload first.
            if (_configuration is null) { throw new ArgumentException("请先读取配置，确认当前版本后再修改。"); }
            // PurposePrompts must parse as a JSON object with string values. Malformed JSON throws
            // JsonException, and the literal null yields the ArgumentException below; both happen
            // before Confirm.
            var prompts = JsonSerializer.Deserialize<Dictionary<string, string>>(PurposePrompts, JsonOptions)
                          ?? throw new ArgumentException("用途提示词需要是键值对象。");
            Confirm("ManageBusinessAgentConfiguration");
            try
            {
                // Base URL and model are trimmed. An empty ApiKey is sent as null, and ClearApiKey
                // travels as its own flag.
                var updated = await Client.SaveBusinessAgentConfigurationAsync(new BusinessAgentConfigurationRequest(
                    new BusinessAgentRouteConfigurationRequest(Provider, ModelBaseUrl.Trim(), Model.Trim(), string.IsNullOrEmpty(ApiKey) ? null : ApiKey, TimeoutSeconds, ClearApiKey),
                    new BusinessAgentPromptSetRequest(SystemPrompt, prompts), _configuration.Revision),
                    OperationKey("model-config"), Token).ConfigureAwait(true);
                ApplyConfiguration(updated); Report("模型和提示词已保存。密钥字段已清空；留空会保留已有密钥。", false);
            }
            catch (MilanorApiException error) when (error.StatusCode == 409)
            {
                // Dropping the cached configuration makes the next save fail locally until
                // LoadConfigurationCommand runs, so the edited form is not resent against the old
                // revision.
                _configuration = null;
                throw new ArgumentException("配置已被其他操作更新。请重新读取后再修改，未覆盖远端新版本。");
            }
        }));
        LoadTemplatesCommand = new AsyncRelayCommand(() => RunAsync(LoadTemplatesCoreAsync));
        SaveTemplateCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // Malformed JSON throws JsonException and the literal null throws ArgumentException,
            // both before Confirm.
            var document = JsonSerializer.Deserialize<TaskTemplateDocument>(TemplateSchema, JsonOptions)
                ?? throw new ArgumentException("模板定义不能为空。");
            Confirm("ManageBusinessAgentConfiguration");
            // Template saves are gated by ManageBusinessAgentConfiguration; key and name are
            // trimmed, and the returned key, version and status go into the report.
            var template = await Client.CreateTaskTemplateAsync(new TaskTemplateUpsertRequest(TemplateKey.Trim(), TemplateName.Trim(), document, PublishTemplate),
                OperationKey("template"), Token).ConfigureAwait(true);
            await LoadTemplatesCoreAsync().ConfigureAwait(true);
            Report($"模板 {template.Key} v{template.Version} 已保存，状态 {template.Status}。", false);
        }));
        LoadMessagesCommand = new AsyncRelayCommand(() => RunAsync(LoadMessagesCoreAsync));
        CreateMessageCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(MessageTitle) || string.IsNullOrWhiteSpace(MessageBody)) { throw new ArgumentException("请填写公告标题和正文。"); }
            // An empty expiry means no expiry. Any other text is parsed with the current culture,
            // and text that does not parse throws FormatException before Confirm.
            DateTimeOffset? expiresAt = string.IsNullOrWhiteSpace(MessageExpiry) ? null : DateTimeOffset.Parse(MessageExpiry, CultureInfo.CurrentCulture);
            Confirm("ManageSystemMessages");
            await Client.CreateSystemMessageAsync(new CreateSystemMessageRequest(MessageTitle.Trim(), MessageBody.Trim(), MessageLevel, MessageAudience, expiresAt),
                OperationKey("message"), Token).ConfigureAwait(true);
            await LoadMessagesCoreAsync().ConfigureAwait(true);
            Report("公告已发布。", false);
        }));
        DeactivateMessageCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var item = SelectedMessage?.Item as SystemMessageResponse ?? throw new ArgumentException("请选择公告。");
            Confirm("ManageSystemMessages");
            await Client.DeactivateSystemMessageAsync(item.Id, OperationKey("deactivate-message"), Token).ConfigureAwait(true);
            await LoadMessagesCoreAsync().ConfigureAwait(true);
            Report("公告已停用。", false);
        }));
        LoadRewardsCommand = new AsyncRelayCommand(() => RunAsync(LoadRewardsCoreAsync));
        SaveRewardCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            // NumberStyles.Number accepts a sign, group separators and a decimal point. Negative
            // results are rejected here, but zero is accepted; for example, "1,234.5" parses to
            // 1234.5 under an English culture.
            if (!decimal.TryParse(RewardAmount, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount < 0)
            { throw new ArgumentException("请输入有效奖励金额。"); }
            Confirm("ManagePlatformRewards");
            // The rule is sent as event type, amount, currency, title and enabled flag; the
            // request carries no rule id.
            await Client.SavePlatformRewardRuleAsync(new UpsertPlatformRewardRuleRequest(RewardEvent, amount, RewardCurrency, RewardTitle, RewardEnabled),
                OperationKey("reward-rule"), Token).ConfigureAwait(true);
            await LoadRewardsCoreAsync().ConfigureAwait(true);
            Report("奖励规则已保存。", false);
        }));
        ToggleRewardCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var item = SelectedReward?.Item as PlatformRewardRuleResponse ?? throw new ArgumentException("请选择奖励规则。");
            Confirm("ManagePlatformRewards");
            // The new state is the inverse of the Enabled flag in the loaded row. The command
            // makes no Report; it only reloads the list.
            await Client.SetPlatformRewardEnabledAsync(item.Id, !item.Enabled, OperationKey("reward-enabled"), Token).ConfigureAwait(true);
            await LoadRewardsCoreAsync().ConfigureAwait(true);
        }));
        // Grants are paged 20 at a time. Load restarts at page 1, Previous stops at 1, and Next
        // moves only while the current page ends below the total. With a total of 45, pages 1 and
        // 2 advance (20 and 40 are below 45), and page 3 stops (60 is not).
        LoadGrantsCommand = new AsyncRelayCommand(() => { _grantPage = 1; return RunAsync(LoadGrantsCoreAsync); });
        PreviousGrantsCommand = new AsyncRelayCommand(() => { if (_grantPage <= 1) return Task.CompletedTask; _grantPage--; return RunAsync(LoadGrantsCoreAsync); });
        NextGrantsCommand = new AsyncRelayCommand(() => { if (_grantPage * 20 >= _grantTotal) return Task.CompletedTask; _grantPage++; return RunAsync(LoadGrantsCoreAsync); });
        LoadUsageCommand = new AsyncRelayCommand(() => RunAsync(LoadUsageCoreAsync));
    }

    /// <summary>
    /// Stores the response for its Revision and copies its values into the editors. The editor
    /// setters go through Edit, so applying a configuration also clears ConfirmChange and the
    /// operation keys. ApiKey and ClearApiKey are reset, so a later save keeps the stored key
    /// unless a new one is typed.
    /// </summary>
    private void ApplyConfiguration(BusinessAgentConfigurationResponse configuration)
    {
        _configuration = configuration;
        Provider = configuration.Server.Provider;
        ModelBaseUrl = configuration.Server.BaseUrl;
        Model = configuration.Server.Model;
        TimeoutSeconds = configuration.Server.TimeoutSeconds;
        ApiKey = string.Empty; ClearApiKey = false;
        SystemPrompt = configuration.Prompts.SystemPrompt;
        // Prompts are reserialized with JsonOptions so the editor shows an indented object that
        // SaveConfigurationCommand can parse back.
        PurposePrompts = JsonSerializer.Serialize(configuration.Prompts.PurposePrompts, JsonOptions);
        ModelStatus = $"版本 {configuration.Revision} · {(configuration.Server.IsConfigured ? "可用" : "尚未配齐")} · 密钥{(configuration.Server.ApiKeyConfigured ? "已配置" : "未配置")} · 更新 {configuration.UpdatedAt}";
    }

    /// <summary>
    /// Lists the templates from GetPublishedTaskTemplatesAsync. It calls Require for no action, so
    /// only RunAsync's page-access check applies.
    /// </summary>
    private async Task LoadTemplatesCoreAsync()
    {
        var templates = await Client.GetPublishedTaskTemplatesAsync(Token).ConfigureAwait(true);
        Replace(Templates, templates.Select(item => new OperationsRow(item.Id.ToString(), $"{item.Name} · {item.Key} v{item.Version}", item.Status, item)));
    }

    private async Task LoadMessagesCoreAsync()
    {
        Require("ManageSystemMessages");
        var messages = await Client.GetSystemMessagesAsync(Token).ConfigureAwait(true);
        // Announcements are shown newest first, with body, audience, creator and expiry in the
        // detail.
        Replace(Messages, messages.OrderByDescending(item => item.CreatedAt).Select(item => new OperationsRow(item.Id.ToString(),
            $"{item.Title} · {item.Level} · {(item.IsActive ? "启用" : "停用")}", $"{item.Body}\n受众 {item.Audience} · 创建 {item.CreatedBy} {item.CreatedAt.ToLocalTime():yyyy/MM/dd HH:mm}\n到期 {item.ExpiresAt}", item)));
    }

    private async Task LoadRewardsCoreAsync()
    {
        Require("ManagePlatformRewards");
        var rules = await Client.GetPlatformRewardRulesAsync(Token).ConfigureAwait(true);
        Replace(RewardRules, rules.Select(item => new OperationsRow(item.Id.ToString(),
            $"{item.Title} · {item.Amount:0.00} {item.Currency} · {(item.Enabled ? "启用" : "停用")}",
            $"事件 {item.EventType} · 每人上限 {item.PerActorLimit}\n更新 {item.UpdatedAt.ToLocalTime():yyyy/MM/dd HH:mm}", item)));
    }

    private async Task LoadGrantsCoreAsync()
    {
        Require("ManagePlatformRewards");
        // The server returns one page for the current event and actor filters, plus the total and
        // daily figures. _grantTotal is stored for NextGrantsCommand.
        var page = await Client.GetPlatformRewardGrantsAsync(GrantEvent, GrantActor, _grantPage, 20, Token).ConfigureAwait(true);
        _grantTotal = page.Total;
        RewardSummary = $"第 {_grantPage} 页 · 总计 {page.Total} 笔 · 今日 {page.TodayTotal:0.00} / 日上限 {page.DailyCap:0.00}";
        Replace(RewardGrants, page.Items.Select(item => new OperationsRow(item.Id.ToString(),
            $"{item.ActorId} · {item.RuleTitle} · {item.Amount:0.00} {item.Currency}",
            $"{item.GrantedAt.ToLocalTime():yyyy/MM/dd HH:mm} · 任务 {item.TaskId} · {item.EventType}", item)));
    }

    /// <summary>
    /// Reads the summary and then up to 200 runs, filtered by UsageActor and OnlyUnassigned, as two
    /// sequential requests. Nothing is replaced until both succeed, so a failure leaves the
    /// previous usage text and lists as they were.
    /// </summary>
    private async Task LoadUsageCoreAsync()
    {
        Require("ViewOperations");
        var usage = await Client.GetAgentUsageSummaryAsync(Token).ConfigureAwait(true);
        var runs = await Client.GetAgentUsageRunsAsync(UsageActor, OnlyUnassigned, 200, Token).ConfigureAwait(true);
        UsageSummary = $"运行 {usage.RunCount} · 成功 {usage.SuccessfulRunCount} · 失败 {usage.FailedRunCount} · 输入 {usage.InputTokens} / 输出 {usage.OutputTokens} tokens · 平均 {usage.AverageLatencyMs} ms";
        // Bucket row ids join agent type and model with no separator.
        Replace(UsageBuckets, usage.Buckets.Select(item => new OperationsRow(item.AgentType + item.Model,
            $"{item.AgentType} · {item.Provider}/{item.Model}",
            $"运行 {item.RunCount} · 输入 {item.InputTokens} / 输出 {item.OutputTokens} · 平均 {item.AverageLatencyMs} ms", item)));
        Replace(UsageDaily, usage.Daily.Select(item => new OperationsRow(item.Date.ToString("yyyy-MM-dd"),
            $"{item.Date:yyyy-MM-dd} · 运行 {item.RunCount} · 失败 {item.FailedRunCount}",
            $"输入 {item.InputTokens} / 输出 {item.OutputTokens}", item)));
        Replace(UsageActors, usage.Actors.Select(item => new OperationsRow(item.ActorId,
            $"{item.ActorId} · 运行 {item.RunCount} · 失败 {item.FailedRunCount}",
            $"输入 {item.InputTokens} / 输出 {item.OutputTokens} · 平均 {item.AverageLatencyMs} ms · 最近 {item.LastOccurredAt}", item)));
        Replace(UsageRuns, runs.Select(item => new OperationsRow(item.RunId.ToString(),
            $"{item.ActorId} · {item.AgentType} · {item.Status}",
            $"{item.RunId} · {item.Provider}/{item.Model}\n输入 {item.InputTokens} / 输出 {item.OutputTokens} · {item.LatencyMs} ms · 任务 {item.TaskId}\n{item.OccurredAt.ToLocalTime():yyyy/MM/dd HH:mm:ss}", item)));
    }

    /// <summary>
    /// Restores content editors and lists to the field defaults and forgets the cached
    /// configuration, so a configuration save must reload first. The withdrawal-rule block is reset
    /// separately by ResetWithdrawalRulesData.
    /// </summary>
    private void ResetContentData()
    {
        Templates.Clear(); Messages.Clear(); RewardRules.Clear(); RewardGrants.Clear();
        UsageBuckets.Clear(); UsageDaily.Clear(); UsageActors.Clear(); UsageRuns.Clear();
        SelectedTemplate = null; SelectedMessage = null; SelectedReward = null; _configuration = null;
        Provider = "OpenAICompatible"; ModelBaseUrl = string.Empty; Model = string.Empty; ApiKey = string.Empty;
        TimeoutSeconds = 45; ClearApiKey = false; SystemPrompt = string.Empty; PurposePrompts = "{}";
        ModelStatus = "尚未读取模型配置。"; TemplateKey = "generic"; TemplateName = string.Empty;
        TemplateSchema = "{\n  \"modality\": \"remote\",\n  \"fields\": [],\n  \"delivery\": [],\n  \"workflow\": []\n}";
        PublishTemplate = true; MessageTitle = string.Empty; MessageBody = string.Empty; MessageLevel = "info";
        MessageAudience = "all"; MessageExpiry = string.Empty; RewardEvent = "PublishTask"; RewardTitle = string.Empty;
        RewardAmount = "0"; RewardCurrency = "CNY"; RewardEnabled = true; GrantActor = string.Empty; GrantEvent = string.Empty;
        _grantPage = 1; _grantTotal = 0; RewardSummary = string.Empty; UsageActor = string.Empty;
        OnlyUnassigned = false; UsageSummary = string.Empty;
    }

    /// <summary>
    /// Capability names from the last accepted LoadAsync, compared case-insensitively. Every
    /// Allowed and Require check reads this set.
    /// </summary>
    private readonly HashSet<string> _actions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One cached idempotency key per action name. Edit and ClearProtectedData empty it, so keys
    /// change only after an input edit or a data reset.
    /// </summary>
    private readonly Dictionary<string, string> _operationIds = new(StringComparer.Ordinal);
    private string _overviewText = "请刷新运营概览。";
    private string _auditTaskId = string.Empty;
    public ObservableCollection<OperationsRow> Audit { get; } = [];
    public ObservableCollection<OperationsRow> Outbox { get; } = [];

    private OperationsRow? _selectedTask, _selectedHuman;
    private AssignmentResponse? _selectedAssignment;
    private DisputeResponse? _selectedDispute;
    /// <summary>
    /// Choosing another task drops the loaded detail, its assignments and open disputes, and their
    /// selections, so commands cannot act on the previous task's dispute or assignment. TaskDetail
    /// falls back to the row text until LoadTaskDetailCommand runs.
    /// </summary>
    public OperationsRow? SelectedTask { get => _selectedTask; set { Edit(ref _selectedTask, value); _taskDetail = null; TaskAssignments.Clear(); OpenDisputes.Clear(); SelectedDispute = null; SelectedAssignment = null; OnPropertyChanged(nameof(TaskDetail)); } }
    public AssignmentResponse? SelectedAssignment { get => _selectedAssignment; set => Edit(ref _selectedAssignment, value); }
    public DisputeResponse? SelectedDispute { get => _selectedDispute; set => Edit(ref _selectedDispute, value); }
    public OperationsRow? SelectedHuman { get => _selectedHuman; set { Edit(ref _selectedHuman, value); OnPropertyChanged(nameof(HumanPayload)); } }
    /// <summary>
    /// _humanResult starts as "{}" because ResolveHumanActionCommand requires it to parse as JSON.
    /// </summary>
    private string _taskStatus = string.Empty, _taskReason = string.Empty, _humanStatus = "Pending", _humanResult = "{}";
    private bool _humanComplete = true, _humanApproved;
    private bool _acceptDisputedDelivery;
    private string _automationResult = string.Empty;
    private TaskResponse? _taskDetail;
    public ObservableCollection<OperationsRow> Tasks { get; } = [];
    public ObservableCollection<OperationsRow> HumanActions { get; } = [];
    public ObservableCollection<AssignmentResponse> TaskAssignments { get; } = [];
    public ObservableCollection<DisputeResponse> OpenDisputes { get; } = [];
    public IReadOnlyList<string> TaskStatuses { get; } = ["", "Published", "Clarifying", "VersionConfirmed", "PendingReview", "InProgress", "Completed", "Disputed", "Closed", "Cancelled"];
    public IReadOnlyList<string> HumanStatuses { get; } = ["Pending", "Completed", "Cancelled", ""];
    public string TaskStatus { get => _taskStatus; set => SetProperty(ref _taskStatus, value); }
    public string TaskReason { get => _taskReason; set => Edit(ref _taskReason, value); }
    public string HumanStatus { get => _humanStatus; set => SetProperty(ref _humanStatus, value); }
    public string HumanResult { get => _humanResult; set => Edit(ref _humanResult, value); }
    public bool HumanApproved { get => _humanApproved; set => Edit(ref _humanApproved, value); }
    public bool HumanComplete { get => _humanComplete; set => Edit(ref _humanComplete, value); }
    public bool AcceptDisputedDelivery { get => _acceptDisputedDelivery; set => Edit(ref _acceptDisputedDelivery, value); }
    public string AutomationResult { get => _automationResult; private set => SetProperty(ref _automationResult, value); }
    public string HumanPayload => SelectedHuman?.Detail ?? "选择人工处理事项查看原始上下文。";
    /// <summary>
    /// Prefers the full TaskResponse loaded by LoadTaskDetailCoreAsync or returned by a task
    /// mutation, with events ordered oldest first. Without it, the text falls back to the selected
    /// row's summary, then to a hint.
    /// </summary>
    public string TaskDetail => _taskDetail is { } task
        ? $"{task.Title}\n{task.Description}\n状态：{Display.Status(task.Status)}；需求方：{task.RequesterId}；奖励：{task.RewardAmount} {task.RewardCurrency}\n{string.Join("\n", task.Versions.Select(item => $"版本 {item.Number}：{item.Title}\n{item.Description}"))}\n接取单：\n{string.Join("\n", task.Assignments.Select(item => $"{item.Id} · {item.SupplierId} · {item.Status} · 数量 {item.Quantity}"))}\n交付：\n{string.Join("\n", task.Submissions.Select(item => $"第 {item.Number} 次 · {item.SubmittedBy} · {item.Content}"))}\n争议：\n{string.Join("\n", task.Disputes.Select(item => $"{item.Status} · {item.Reason} · {item.Resolution}"))}\n事件：\n{string.Join("\n", task.Events.OrderBy(item => item.OccurredAt).Select(item => $"{item.OccurredAt.ToLocalTime():yyyy/MM/dd HH:mm} · {Display.Event(item.Name)} · {item.ActorId}"))}"
        : SelectedTask?.Detail ?? "选择任务后读取完整详情。";

    public AsyncRelayCommand LoadTasksCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadTaskDetailCommand { get; private set; } = null!;
    public RelayCommand OpenTaskCommand { get; private set; } = null!;
    public AsyncRelayCommand ReviewTaskCommand { get; private set; } = null!;
    public AsyncRelayCommand QueueReviewCommand { get; private set; } = null!;
    public AsyncRelayCommand AutoPrecheckCommand { get; private set; } = null!;
    public AsyncRelayCommand QueuePrecheckCommand { get; private set; } = null!;
    public AsyncRelayCommand ApproveReviewCommand { get; private set; } = null!;
    public AsyncRelayCommand RejectReviewCommand { get; private set; } = null!;
    public AsyncRelayCommand CloseTaskCommand { get; private set; } = null!;
    public AsyncRelayCommand ResolveDisputeCommand { get; private set; } = null!;
    public AsyncRelayCommand ManualPrecheckCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadHumanActionsCommand { get; private set; } = null!;
    public AsyncRelayCommand ResolveHumanActionCommand { get; private set; } = null!;

    /// <summary>
    /// Wires task and human-action commands. Automated review and precheck calls pass through
    /// Require only and show their result in AutomationResult. State-changing task actions go
    /// through TaskMutationAsync, which demands the confirmation tick.
    /// </summary>
    private void InitializeTasks()
    {
        LoadTasksCommand = new AsyncRelayCommand(() => RunAsync(LoadTasksCoreAsync));
        LoadTaskDetailCommand = new AsyncRelayCommand(() => RunAsync(LoadTaskDetailCoreAsync));
        OpenTaskCommand = new RelayCommand(() =>
        {
            // A plain RelayCommand runs outside RunAsync, so it checks CanUseOperations itself
            // before navigating.
            if (CanUseOperations && SelectedTask?.Item is OperationsTaskResponse task) { Navigator.OpenTaskDetail(task.Id); }
        });
        ReviewTaskCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            Require("ViewOperations");
            // risk_quality is sent as the review kind; the returned risk flags and missing fields
            // are joined into the result text.
            var result = await Client.ReviewOperationsTaskAsync(TaskId(), "risk_quality", OperationKey("review"), Token).ConfigureAwait(true);
            AutomationResult = result.Summary + "\n风险：" + string.Join("、", result.RiskFlags) + "\n缺失：" + string.Join("、", result.MissingFields);
        }));
        QueueReviewCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            Require("ViewOperations");
            var run = await Client.QueueOperationsReviewAsync(TaskId(), OperationKey("queue-review"), Token).ConfigureAwait(true);
            AutomationResult = $"审核已入队：{run.Id} · {run.Status}";
        }));
        AutoPrecheckCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            Require("ViewOperations");
            var result = await Client.OperationsPrecheckAsync(TaskId(), OperationKey("precheck"), Token).ConfigureAwait(true);
            AutomationResult = result.Summary + "\n" + string.Join("\n", result.Findings) + "\n缺失材料：" + string.Join("、", result.MissingArtifacts);
        }));
        QueuePrecheckCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            Require("ViewOperations");
            var run = await Client.QueueOperationsPrecheckAsync(TaskId(), OperationKey("queue-precheck"), Token).ConfigureAwait(true);
            AutomationResult = $"预检已入队：{run.Id} · {run.Status}";
        }));
        // Approval sends TaskReason as typed, even when empty. Rejection, dispute resolution and
        // manual precheck require a non-blank reason through RequiredReason.
        ApproveReviewCommand = new AsyncRelayCommand(() => TaskMutationAsync("ReviewTask", id => Client.OpsApproveReviewAsync(id, TaskReason, OperationKey("approve-review"), Token)));
        RejectReviewCommand = new AsyncRelayCommand(() => TaskMutationAsync("ReviewTask", id => Client.OpsRejectReviewAsync(id, RequiredReason(), OperationKey("reject-review"), Token)));
        CloseTaskCommand = new AsyncRelayCommand(() => TaskMutationAsync("CloseTask", id => Client.OpsCloseTaskAsync(id, OperationKey("close"), Token)));
        // The dispute and assignment come from the lists filled by LoadTaskDetailCoreAsync; with
        // none selected, the lambda throws ArgumentException.
        ResolveDisputeCommand = new AsyncRelayCommand(() => TaskMutationAsync("ResolveDispute",
            id => Client.OpsResolveDisputeAsync(id, (SelectedDispute ?? throw new ArgumentException("请选择需要裁决的争议。")).Id,
                RequiredReason(), AcceptDisputedDelivery, OperationKey("resolve-dispute"), Token)));
        ManualPrecheckCommand = new AsyncRelayCommand(() => TaskMutationAsync("PrecheckDelivery",
            id => Client.OpsManualPrecheckAsync(id, (SelectedAssignment ?? throw new ArgumentException("请选择接取单。")).Id,
                RequiredReason(), OperationKey("manual-precheck"), Token)));
        LoadHumanActionsCommand = new AsyncRelayCommand(() => RunAsync(LoadHumanCoreAsync));
        ResolveHumanActionCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            var item = SelectedHuman?.Item as HumanActionRequestResponse ?? throw new ArgumentException("请选择人工事项。");
            // HumanResult is parsed only to check that it is valid JSON, and this happens before
            // Confirm. The original text, not the parsed document, is sent, and the document is
            // disposed when the lambda ends.
            using var document = JsonDocument.Parse(HumanResult);
            Confirm("ViewOperations");
            await Client.ResolveHumanActionAsync(item.Id, new ResolveHumanActionRequest(HumanResult, HumanComplete, HumanApproved), OperationKey("resolve-human"), Token).ConfigureAwait(true);
            await LoadHumanCoreAsync().ConfigureAwait(true); Report("人工事项处理结果已提交。", false);
        }));
    }

    /// <summary>
    /// Returns the selected task's id, or throws ArgumentException when no task row is selected.
    /// </summary>
    private Guid TaskId() => (SelectedTask?.Item as OperationsTaskResponse ?? throw new ArgumentException("请选择任务。")).Id;

    private string RequiredReason()
    {
        // Returns the reason trimmed, so "  done " becomes "done"; blank text throws instead.
        if (!string.IsNullOrWhiteSpace(TaskReason)) { return TaskReason.Trim(); }
        throw new ArgumentException("请填写处理说明。");
    }

    /// <summary>
    /// Shared path for state-changing task actions: resolve the selected task id, Confirm the given
    /// permission, run the client call and show the returned task as the detail. Only TaskDetail is
    /// refreshed; TaskAssignments and OpenDisputes keep their contents until the detail is
    /// reloaded.
    /// </summary>
    private Task TaskMutationAsync(string permission, Func<Guid, Task<TaskResponse>> action) => RunAsync(async () =>
    {
        var taskId = TaskId();
        Confirm(permission);
        var updated = await action(taskId).ConfigureAwait(true);
        _taskDetail = updated; OnPropertyChanged(nameof(TaskDetail)); Report("处理已完成；以服务端返回的任务状态为准。", false);
    });

    private async Task LoadTasksCoreAsync()
    {
        Require("ViewOperations");
        // TaskStatus is passed to the server as the filter, and the report gives the number of
        // tasks returned.
        var tasks = await Client.GetOperationsTasksAsync(TaskStatus, Token).ConfigureAwait(true);
        Replace(Tasks, tasks.Select(task => new OperationsRow(task.Id.ToString(), task.Title + " · " + Display.Status(task.Status), $"{task.Id}\n需求方 {task.RequesterId}；参与者 {string.Join("、", task.SupplierIds)}\n{task.PublishedAt.ToLocalTime():yyyy/MM/dd HH:mm} · 奖励 {task.RewardAmount} {task.RewardCurrency}", task)));
        Report($"已读取 {tasks.Count} 个任务。", false);
    }

    private async Task LoadTaskDetailCoreAsync()
    {
        Require("ViewOperations");
        // Loads the full task for the selection. It then rebuilds assignments from every
        // assignment, but disputes only from those with status Open, so ResolveDisputeCommand can
        // pick only open disputes.
        _taskDetail = await Client.GetTaskAsync(TaskId(), Token).ConfigureAwait(true);
        TaskAssignments.Clear();
        foreach (var item in _taskDetail.Assignments) { TaskAssignments.Add(item); }
        OpenDisputes.Clear();
        foreach (var item in _taskDetail.Disputes.Where(candidate => candidate.Status == "Open")) { OpenDisputes.Add(item); }
        OnPropertyChanged(nameof(TaskDetail));
    }

    private async Task LoadHumanCoreAsync()
    {
        Require("ViewOperations");
        var actions = await Client.GetHumanActionsAsync(HumanStatus, Token).ConfigureAwait(true);
        // HumanStatus is passed to the server. Results are shown newest first, with payload and
        // result JSON in the detail.
        Replace(HumanActions, actions.OrderByDescending(item => item.CreatedAt).Select(item => new OperationsRow(item.Id.ToString(), item.ActionType + " · " + item.Status, $"任务 {item.TaskId}\n到期 {item.ExpiresAt}\n{item.PayloadJson}\n结果 {item.ResultJson}", item)));
    }

    /// <summary>
    /// Restores task and human-action state to its defaults. The Edit-backed setters also clear
    /// ConfirmChange and the operation keys.
    /// </summary>
    private void ResetTaskData()
    {
        Tasks.Clear(); HumanActions.Clear(); TaskAssignments.Clear(); OpenDisputes.Clear();
        SelectedTask = null; SelectedHuman = null; SelectedAssignment = null; SelectedDispute = null;
        TaskStatus = string.Empty; TaskReason = string.Empty; HumanStatus = "Pending"; HumanResult = "{}";
        HumanApproved = false; HumanComplete = true; AcceptDisputedDelivery = false; AutomationResult = string.Empty;
    }

    /// <summary>
    /// Permission name for the withdrawal-rule block, plus the status texts reused for an unread
    /// state and an unknown save outcome.
    /// </summary>
    private const string ManageWithdrawalRulesPermission = "ManageWithdrawalRules";
    private const string WithdrawalRulesUnread = "请先读取当前规则。";
    private const string WithdrawalRulesUnknown = "保存结果待确认。请重新核对并勾选确认后重试原提交，或读取当前规则。";

    /// <summary>
    /// The last revision read or saved. Null means nothing is loaded, which locks editing and
    /// disables saving.
    /// </summary>
    private WithdrawalPolicyConfigurationResponse? _withdrawalRules;

    /// <summary>
    /// Account and access token captured when the current rule revision was
    /// loaded. It is compared with both Client.ActorId and Client.AccessToken
    /// before any write so a logout or account switch clears prior rules
    /// without exiting the current page.
    /// </summary>
    private (string OperatorId, string AccessToken) _withdrawalRulesSession;

    /// <summary>
    /// Separate from ConfirmChange: editing a rule field clears this flag but leaves ConfirmChange
    /// and the operation keys alone.
    /// </summary>
    private bool _confirmWithdrawalRulesChange;
    private bool _withdrawalEnabled;
    /// <summary>
    /// Rule inputs are kept as text and parsed only when a save builds its request, so a half-typed
    /// value fails only then.
    /// </summary>
    private string _withdrawalMinimum = string.Empty;
    private string _withdrawalMaximum = string.Empty;
    private string _withdrawalDailyAmount = string.Empty;
    private string _withdrawalDailyRequests = string.Empty;
    private string _withdrawalReviewDays = string.Empty;
    private string _withdrawalArrivalMinDays = string.Empty;
    private string _withdrawalArrivalMaxDays = string.Empty;
    private bool _withdrawalOpenAllDay;
    private string _withdrawalStart = string.Empty;
    private string _withdrawalEnd = string.Empty;
    private string _withdrawalRulesReason = string.Empty;
    private string _withdrawalRulesStatus = WithdrawalRulesUnread;

    /// <summary>
    /// A validated, unsaved update whose server outcome is not yet known.
    /// Its idempotency key is stable until HTTP 200 or a definite 4xx.
    /// </summary>
    private sealed record PendingWithdrawalRulesSave(
        UpdateWithdrawalPolicyConfigurationRequest Request,
        string Key);


    /// <summary>Whether the loaded actor may read or change withdrawal rules.</summary>
    public bool CanManageWithdrawalRules => Allowed(ManageWithdrawalRulesPermission);

    /// <summary>Whether a rule revision is currently loaded.</summary>
    public bool HasWithdrawalRules => _withdrawalRules is not null;

    /// <summary>
    /// Whether input should be bound now. Once a parsed save has an uncertain
    /// outcome, the loaded copy stays visible but controls stay locked until a
    /// later read replaces their payload.
    /// </summary>
    public bool CanEditWithdrawalRules =>
        HasWithdrawalRules && _pendingWithdrawalRulesSave is null;

    /// <summary>
    /// Confirmation for a withdrawal rule save. It only holds while access is
    /// allowed, the rule permission is present and a rule revision is loaded.
    /// </summary>
    public bool ConfirmWithdrawalRulesChange
    {
        get => _confirmWithdrawalRulesChange;
        // The setter stores false when any condition fails, so ticking the box before rules are
        // loaded has no effect.
        set => SetProperty(ref _confirmWithdrawalRulesChange,
            value && IsAccessAllowed && CanManageWithdrawalRules && HasWithdrawalRules);
    }

    private PendingWithdrawalRulesSave? _pendingWithdrawalRulesSave;

    /// <summary>
    /// While a save is pending, the button resends the pending request and key unchanged instead of
    /// building a new one.
    /// </summary>
    public string SaveWithdrawalRulesLabel => _pendingWithdrawalRulesSave is null
        ? "保存提现规则"
        : "重试原提交";

    public string WithdrawalRulesStatus { get => _withdrawalRulesStatus; private set => SetProperty(ref _withdrawalRulesStatus, value); }

    /// <summary>
    /// Revision, update time, and actor for the loaded row.
    /// </summary>
    public string WithdrawalRulesVersion
    {
        get
        {
            var rules = _withdrawalRules;
            return rules is null
                ? string.Empty
                : $"修订 {rules.Revision} · 最近更新 {rules.UpdatedAt.ToLocalTime():yyyy/MM/dd HH:mm} · {rules.UpdatedBy}";
        }
    }

    /// <summary>
    /// Read-only display of the loaded fixed terms.
    /// </summary>
    public string WithdrawalRulesTerms
    {
        get
        {
            var rules = _withdrawalRules;
            if (rules is null)
            {
                return string.Empty;
            }

            return $"币种 {rules.Currency} · 时区 {rules.TimeZone} · 手续费 {rules.FeeAmount:0.00} · {(rules.ManualPayout ? "人工打款" : "自动打款")}"
                + $"\n工作日{(rules.ExcludesPublicHolidays ? "排除" : "包含")}落在工作日的法定节假日，"
                + $"驳回申请{(rules.RejectedRequestsCountTowardDailyLimits ? "计入" : "不计入")}每日限额。";
        }
    }

    /// <summary>
    /// Every rule input setter routes through EditWithdrawalRules, which ignores writes while
    /// editing is locked.
    /// </summary>
    public bool WithdrawalEnabled { get => _withdrawalEnabled; set => EditWithdrawalRules(ref _withdrawalEnabled, value); }
    public string WithdrawalMinimum { get => _withdrawalMinimum; set => EditWithdrawalRules(ref _withdrawalMinimum, value); }
    public string WithdrawalMaximum { get => _withdrawalMaximum; set => EditWithdrawalRules(ref _withdrawalMaximum, value); }
    public string WithdrawalDailyAmount { get => _withdrawalDailyAmount; set => EditWithdrawalRules(ref _withdrawalDailyAmount, value); }
    public string WithdrawalDailyRequests { get => _withdrawalDailyRequests; set => EditWithdrawalRules(ref _withdrawalDailyRequests, value); }
    public string WithdrawalReviewDays { get => _withdrawalReviewDays; set => EditWithdrawalRules(ref _withdrawalReviewDays, value); }
    public string WithdrawalArrivalMinDays { get => _withdrawalArrivalMinDays; set => EditWithdrawalRules(ref _withdrawalArrivalMinDays, value); }
    public string WithdrawalArrivalMaxDays { get => _withdrawalArrivalMaxDays; set => EditWithdrawalRules(ref _withdrawalArrivalMaxDays, value); }
    public bool WithdrawalOpenAllDay { get => _withdrawalOpenAllDay; set => EditWithdrawalRules(ref _withdrawalOpenAllDay, value); }
    public string WithdrawalStart { get => _withdrawalStart; set => EditWithdrawalRules(ref _withdrawalStart, value); }
    public string WithdrawalEnd { get => _withdrawalEnd; set => EditWithdrawalRules(ref _withdrawalEnd, value); }
    public string WithdrawalRulesReason { get => _withdrawalRulesReason; set => EditWithdrawalRules(ref _withdrawalRulesReason, value); }

    public AsyncRelayCommand ReadWithdrawalRulesCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveWithdrawalRulesCommand { get; private set; } = null!;

    private void InitializeWithdrawalRules()
    {
        // Reading needs page availability and the rule permission. Saving also needs the rule tick
        // and a loaded revision.
        ReadWithdrawalRulesCommand = new AsyncRelayCommand(ReadWithdrawalRulesAsync,
            () => CanUseOperations && CanManageWithdrawalRules);
        SaveWithdrawalRulesCommand = new AsyncRelayCommand(SaveWithdrawalRulesAsync,
            () => CanUseOperations && CanManageWithdrawalRules && ConfirmWithdrawalRulesChange && HasWithdrawalRules);

        // CanExecute is re-evaluated only when one of these four properties raises a change.
        // SetPageState and the IsBusy handler raise CanUseOperations, NotifyPermissions raises
        // CanManageWithdrawalRules, and NotifyWithdrawalRulesState raises HasWithdrawalRules.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is not (nameof(CanUseOperations)
                or nameof(CanManageWithdrawalRules)
                or nameof(ConfirmWithdrawalRulesChange)
                or nameof(HasWithdrawalRules)))
            {
                return;
            }

            ReadWithdrawalRulesCommand.RaiseCanExecuteChanged();
            SaveWithdrawalRulesCommand.RaiseCanExecuteChanged();
        };
    }

    /// <summary>
    /// Writes are dropped while CanEditWithdrawalRules is false, so a binding cannot change values
    /// behind a pending save or with no revision loaded. A real change clears the rule tick; unlike
    /// Edit, it leaves ConfirmChange and the operation keys alone.
    /// </summary>
    private void EditWithdrawalRules<T>(ref T field, T value,
        [CallerMemberName] string? property = null)
    {
        if (!CanEditWithdrawalRules)
        {
            return;
        }

        if (SetProperty(ref field, value, property))
        {
            ConfirmWithdrawalRulesChange = false;
        }
    }

    /// <summary>
    /// Reads the current rules and reconciles them with any pending save. Both confirmations are
    /// cleared first, and the snapshot is blanked during the request, which disables editing and
    /// saving. The previous snapshot and the pending save are remembered for the failure path.
    /// </summary>
    private Task ReadWithdrawalRulesAsync() => RunAsync(async () =>
    {
        Require(ManageWithdrawalRulesPermission);
        ConfirmChange = false;
        ConfirmWithdrawalRulesChange = false;
        ClearWithdrawalRulesForChangedSession();
        // The session and token captured here are compared after the await. A mismatch means the
        // result belongs to a replaced session, so it is discarded.
        var session = (OperatorId: Client.ActorId, AccessToken: Client.AccessToken);
        var token = Token;
        var previous = _withdrawalRules;
        var pending = _pendingWithdrawalRulesSave;
        SetWithdrawalRulesSnapshot(null);
        WithdrawalRulesStatus = "正在读取当前规则…";
        try
        {
            var rules = await Client.GetWithdrawalPolicyConfigurationAsync(token).ConfigureAwait(true);
            if (!WithdrawalRulesSessionIsCurrent(session, token))
            {
                return;
            }

            // A revision below 1 is treated as a malformed response; the JsonException lands in
            // the catch below like a transport failure.
            if (rules.Revision < 1)
            {
                throw new System.Text.Json.JsonException("服务端未返回有效的提现规则修订号。");
            }

            // The session is recorded only after a valid response, so later saves and
            // ClearWithdrawalRulesForChangedSession compare against the account that produced this
            // revision.
            _withdrawalRulesSession = session;
            // When the server is still on the revision the pending request expects, that save has
            // produced no new revision, so the request and key are kept for a retry. Only the
            // snapshot is restored; the inputs keep the pending values because
            // SetWithdrawalRulesFields is not called. Example: pending expects 7 and the read
            // returns 7.
            if (pending?.Request.ExpectedRevision == rules.Revision)
            {
                SetWithdrawalRulesSnapshot(rules);
                WithdrawalRulesStatus = WithdrawalRulesUnknown;
                Report("已读取当前规则，原提交仍待确认。", false);
            }
            else
            {
                // A changed revision makes the loaded values authoritative;
                // clearing the key below starts an unambiguously new intent.
                var status = pending is null
                    ? "已读取当前规则。"
                    : "已读取最新修订，请重新核对当前规则。";
                ApplyWithdrawalRules(rules, status);
                Report(status, false);
            }
        }
        catch (Exception error) when (IsWithdrawalRulesRequestFailure(error))
        {
            if (!WithdrawalRulesSessionIsCurrent(session, token))
            {
                return;
            }

            // Without a pending save, a failed read leaves nothing to edit, so the whole block is
            // reset. With one, the previous snapshot comes back so the pending request stays
            // visible and can be retried.
            if (pending is null)
            {
                ResetWithdrawalRulesData();
                WithdrawalRulesStatus = "读取失败。请重新读取当前规则后再保存。";
            }
            else
            {
                SetWithdrawalRulesSnapshot(previous);
                WithdrawalRulesStatus = "读取失败。" + WithdrawalRulesUnknown;
            }

            Report(error.Message, true);
        }
    });

    private Task SaveWithdrawalRulesAsync() => RunAsync(async () =>
    {
        Require(ManageWithdrawalRulesPermission);
        // If the session changed since the last read, the block is reset, and the next line then
        // throws the unread error instead of saving for another account.
        ClearWithdrawalRulesForChangedSession();
        var rules = _withdrawalRules
            ?? throw new ArgumentException(WithdrawalRulesUnread);
        if (!ConfirmWithdrawalRulesChange)
        {
            throw new ArgumentException("请核对提现规则并勾选确认后再保存。");
        }

        // Consume the informed-risk gate as soon as a submit is accepted. A
        // later timeout, stale revision, or validation failure must not ride
        // on this acknowledgement for another request.
        ConfirmWithdrawalRulesChange = false;
        ConfirmChange = false;
        // A pending request is reused unchanged with its key, so a retry resends exactly the
        // earlier body while the inputs are locked. Otherwise the inputs are parsed and validated
        // into a new request, and any failure there throws before anything is sent.
        var pending = _pendingWithdrawalRulesSave
            ?? new PendingWithdrawalRulesSave(
                BuildWithdrawalRulesRequest(rules),
                NewOperation("withdrawal-rules"));
        // Storing the pending save before the request locks editing and switches the button label,
        // through NotifyWithdrawalRulesState.
        _pendingWithdrawalRulesSave = pending;
        NotifyWithdrawalRulesState();
        // After the await, the check compares against the session recorded at the last read, not
        // against the live client values.
        var session = _withdrawalRulesSession;
        var token = Token;
        WithdrawalRulesStatus = "正在保存规则…";
        try
        {
            var saved = await Client.UpdateWithdrawalPolicyConfigurationAsync(
                pending.Request, pending.Key, token).ConfigureAwait(true);
            if (!WithdrawalRulesSessionIsCurrent(session, token))
            {
                return;
            }

            // A malformed receipt is not proof the submit was rejected. Keep
            // the key so verify-and-retry cannot become a second effect.
            if (saved.Revision != pending.Request.ExpectedRevision + 1)
            {
                // For example, a request expecting revision 7 must come back as revision 8;
                // anything else leaves the pending save in place.
                throw new System.Text.Json.JsonException("保存回执中的提现规则修订号无效。");
            }
            ApplyWithdrawalRules(saved, "提现规则已保存。");
            Report("提现规则已保存。", false);
        }
        catch (MilanorApiException error) when (error.StatusCode == 409)
        {
            if (!WithdrawalRulesSessionIsCurrent(session, token))
            {
                return;
            }

            // A conflict means the revision or the record behind the key no longer matches. The
            // whole block, including the pending key, is dropped, and a fresh read is required.
            ResetWithdrawalRulesData();
            WithdrawalRulesStatus = "提现规则版本或提交记录已变化。请重新读取并核对后保存。";
            Report(WithdrawalRulesStatus, true);
        }
        catch (MilanorApiException error) when (error.StatusCode is 400 or 422)
        {
            if (!WithdrawalRulesSessionIsCurrent(session, token))
            {
                return;
            }

            // 400 and 422 are definite rejections. The pending save is dropped, which unlocks the
            // inputs with the values already entered, and another attempt needs a new tick.
            _pendingWithdrawalRulesSave = null;
            NotifyWithdrawalRulesState();
            WithdrawalRulesStatus = "服务端拒绝保存，请核对填写内容后重新确认。";
            Report(error.Message, true);
        }
        catch (Exception error) when (IsWithdrawalRulesRequestFailure(error))
        {
            // Timeout, cancellation, or transport: truth unknown.
            // Preserve input, revision, and exact key unchanged.
            if (!WithdrawalRulesSessionIsCurrent(session, token))
            {
                return;
            }

            WithdrawalRulesStatus = WithdrawalRulesUnknown;
            Report(error.Message, true);
        }
    });

    /// <summary>
    /// Classifies the errors the rule commands handle locally: transport, IO, cancellation, JSON,
    /// and API errors other than forbidden or unauthorized. Forbidden and unauthorized errors do
    /// not match, so they propagate out of the action to the base RunAsync.
    /// </summary>
    private static bool IsWithdrawalRulesRequestFailure(Exception error)
        => error is HttpRequestException or IOException or OperationCanceledException or System.Text.Json.JsonException
            || (error is MilanorApiException { IsForbidden: false, IsUnauthorized: false });

    /// <summary>
    /// Assemble the full revision-bound request from the loaded row and check
    /// it with the shared WithdrawalPolicyConfigurationValidation. The fee is
    /// taken from the loaded row.
    /// </summary>
    private UpdateWithdrawalPolicyConfigurationRequest BuildWithdrawalRulesRequest(
        WithdrawalPolicyConfigurationResponse rules)
    {
        // When applications are open all day, start and end times are sent as null and their text
        // boxes are ignored; the change reason is trimmed.
        var request = new UpdateWithdrawalPolicyConfigurationRequest(
            rules.Revision,
            WithdrawalEnabled,
            ParseWithdrawalAmount(WithdrawalMinimum, "最低提现金额"),
            ParseWithdrawalAmount(WithdrawalMaximum, "单笔上限"),
            ParseWithdrawalAmount(WithdrawalDailyAmount, "每日额度"),
            ParseWithdrawalCount(WithdrawalDailyRequests, "每日次数"),
            ParseWithdrawalCount(WithdrawalReviewDays, "审核工作日"),
            ParseWithdrawalCount(WithdrawalArrivalMinDays, "最早到账工作日"),
            ParseWithdrawalCount(WithdrawalArrivalMaxDays, "最晚到账工作日"),
            WithdrawalOpenAllDay,
            WithdrawalOpenAllDay ? null : WithdrawalStart.Trim(),
            WithdrawalOpenAllDay ? null : WithdrawalEnd.Trim(),
            WithdrawalRulesReason.Trim(),
            rules.FeeAmount);
        // Validate locally before the request is sent.
        WithdrawalPolicyConfigurationValidation.FromRequest(request);
        return request;
    }

    /// <summary>
    /// Only a leading sign and a decimal point are allowed. Under a culture with a dot decimal
    /// separator, "100.5" parses while "1,000" and " 100" fail. A negative such as "-5" parses and
    /// is left to the shared validation.
    /// </summary>
    private static decimal ParseWithdrawalAmount(string value, string label)
        => decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint,
            CultureInfo.CurrentCulture, out var amount)
            ? amount
            : throw new ArgumentException($"请输入有效的{label}。");

    /// <summary>
    /// NumberStyles.Integer allows surrounding spaces and a sign, so " 3 " parses to 3, while "3.0"
    /// fails.
    /// </summary>
    private static int ParseWithdrawalCount(string value, string label)
        => int.TryParse(value, System.Globalization.NumberStyles.Integer,
            CultureInfo.CurrentCulture, out var count)
            ? count
            : throw new ArgumentException($"请输入整数{label}。");

    /// <summary>
    /// Makes a response authoritative: it drops any pending save and the tick, overwrites every
    /// input, then stores the snapshot so the change notices fire with the new values in place.
    /// </summary>
    private void ApplyWithdrawalRules(WithdrawalPolicyConfigurationResponse rules, string status)
    {
        _pendingWithdrawalRulesSave = null;
        ConfirmWithdrawalRulesChange = false;
        SetWithdrawalRulesFields(rules);
        SetWithdrawalRulesSnapshot(rules);
        WithdrawalRulesStatus = status;
    }

    /// <summary>
    /// Writes the backing fields through SetProperty directly, bypassing EditWithdrawalRules, so it
    /// works while editing is locked and leaves the tick alone. Amounts use "0.##", so 100.50 shows
    /// as "100.5" and 100.00 as "100". Null blanks every field, and the reason is emptied in every
    /// case.
    /// </summary>
    private void SetWithdrawalRulesFields(WithdrawalPolicyConfigurationResponse? rules)
    {
        var culture = CultureInfo.CurrentCulture;
        SetProperty(ref _withdrawalEnabled, rules?.WithdrawalEnabled ?? false, nameof(WithdrawalEnabled));
        SetProperty(ref _withdrawalMinimum, rules?.MinimumAmount.ToString("0.##", culture) ?? "", nameof(WithdrawalMinimum));
        SetProperty(ref _withdrawalMaximum, rules?.MaximumPerRequest.ToString("0.##", culture) ?? "", nameof(WithdrawalMaximum));
        SetProperty(ref _withdrawalDailyAmount, rules?.MaximumDailyAmount.ToString("0.##", culture) ?? "", nameof(WithdrawalDailyAmount));
        SetProperty(ref _withdrawalDailyRequests, rules?.MaximumDailyRequests.ToString(culture) ?? "", nameof(WithdrawalDailyRequests));
        SetProperty(ref _withdrawalReviewDays, rules?.ReviewBusinessDays.ToString(culture) ?? "", nameof(WithdrawalReviewDays));
        SetProperty(ref _withdrawalArrivalMinDays, rules?.ArrivalMinBusinessDays.ToString(culture) ?? "", nameof(WithdrawalArrivalMinDays));
        SetProperty(ref _withdrawalArrivalMaxDays, rules?.ArrivalMaxBusinessDays.ToString(culture) ?? "", nameof(WithdrawalArrivalMaxDays));
        SetProperty(ref _withdrawalOpenAllDay, rules?.ApplicationsOpenAllDay ?? false, nameof(WithdrawalOpenAllDay));
        SetProperty(ref _withdrawalStart, rules?.ApplicationStartTime ?? "", nameof(WithdrawalStart));
        SetProperty(ref _withdrawalEnd, rules?.ApplicationEndTime ?? "", nameof(WithdrawalEnd));
        SetProperty(ref _withdrawalRulesReason, "", nameof(WithdrawalRulesReason));
    }

    /// <summary>
    /// Reset the withdrawal rule block for account change. Scoped to
    /// withdrawal-rule state only.
    /// </summary>
    private void ResetWithdrawalRulesData()
    {
        // A default session makes ClearWithdrawalRulesForChangedSession a no-op until the next
        // successful read.
        _withdrawalRulesSession = default;
        _pendingWithdrawalRulesSave = null;
        ConfirmWithdrawalRulesChange = false;
        SetWithdrawalRulesSnapshot(null);
        SetWithdrawalRulesFields(null);
        WithdrawalRulesStatus = WithdrawalRulesUnread;
    }

    /// <summary>
    /// Resets the block when rules were read under an actor or access token that no longer matches
    /// the client. A default session means nothing was read, so it is left alone.
    /// </summary>
    private void ClearWithdrawalRulesForChangedSession()
    {
        var session = _withdrawalRulesSession;
        if (session != default && (session.OperatorId != Client.ActorId
            || session.AccessToken != Client.AccessToken))
        {
            ResetWithdrawalRulesData();
        }
    }

    /// <summary>
    /// Returns false after disposal or cancellation without resetting anything. It returns true
    /// only when the captured pair equals the client's current actor and access token, compared as
    /// a tuple of strings.
    /// </summary>
    private bool WithdrawalRulesSessionIsCurrent(
        (string OperatorId, string AccessToken) session,
        CancellationToken token)
    {
        if (IsDisposed || token.IsCancellationRequested)
        {
            return false;
        }

        if (session == (Client.ActorId, Client.AccessToken))
        {
            return true;
        }

        // The same page instance can survive account or token replacement.
        // Any stale async result clears visible withdrawal rules instead of
        // rendering the prior actor's data or competing with a new session.
        ResetWithdrawalRulesData();
        return false;
    }

    private void SetWithdrawalRulesSnapshot(WithdrawalPolicyConfigurationResponse? rules)
    {
        _withdrawalRules = rules;
        NotifyWithdrawalRulesState();
    }

    /// <summary>
    /// Raises every property derived from the snapshot or the pending save; call it after changing
    /// either.
    /// </summary>
    private void NotifyWithdrawalRulesState()
    {
        OnPropertyChanged(nameof(HasWithdrawalRules));
        OnPropertyChanged(nameof(CanEditWithdrawalRules));
        OnPropertyChanged(nameof(SaveWithdrawalRulesLabel));
        OnPropertyChanged(nameof(WithdrawalRulesVersion));
        OnPropertyChanged(nameof(WithdrawalRulesTerms));
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Indenting, and leaving
    /// Chinese text unescaped, keeps schema and prompt JSON readable in the editors.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Creates the commands that exist before any access check (refresh, return to assistant, audit
    /// and outbox), then runs the section initializers that assign the rest. RefreshCommand runs
    /// LoadAsync and is disabled while busy.
    /// </summary>
    public OperationsViewModel(MilanorApiClient client, IMilanorNavigator navigator) : base(client, navigator)
    {
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        ReturnToAssistantCommand = new RelayCommand(navigator.OpenAssistant);
        // Re-announces CanUseOperations, which depends on IsBusy, and re-evaluates RefreshCommand
        // whenever IsBusy changes.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(IsBusy)) { return; }
            OnPropertyChanged(nameof(CanUseOperations)); RefreshCommand.RaiseCanExecuteChanged();
        };
        LoadAuditCommand = new AsyncRelayCommand(() => RunAsync(LoadAuditCoreAsync));
        // Outbox rows need ViewAudit. IncludeProcessed decides whether processed entries are
        // requested, and rows are shown newest first.
        LoadOutboxCommand = new AsyncRelayCommand(() => RunAsync(async () =>
        {
            Require("ViewAudit");
            var outbox = await Client.GetOperationsOutboxAsync(IncludeProcessed, Token).ConfigureAwait(true);
            Replace(Outbox, outbox.OrderByDescending(item => item.OccurredAt).Select(item =>
                new OperationsRow(item.Id.ToString(), item.EventType,
                    $"{item.OccurredAt.ToLocalTime():yyyy/MM/dd HH:mm} · 处理时间 {item.ProcessedAt}\n{item.AggregateType} {item.AggregateId}\n尝试 {item.Attempts} 次；最近错误 {item.LastError}", item)));
        }));
        InitializeTasks();
        InitializeUsers();
        InitializeContent();
        InitializeWithdrawalRules();
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand ReturnToAssistantCommand { get; }
    public AsyncRelayCommand LoadAuditCommand { get; }
    public AsyncRelayCommand LoadOutboxCommand { get; }
    public OperationsPageState PageState { get => _pageState; }
    public bool IsAccessAllowed => PageState == OperationsPageState.Allowed;
    public bool CanUseOperations => IsAccessAllowed && !IsBusy;
    public bool HasLoadedData { get => _hasLoadedData; private set => SetProperty(ref _hasLoadedData, value); }
    public bool HasAccessNotice => !IsAccessAllowed;
    public string AccessTitle => PageState switch
    {
        OperationsPageState.Checking => "正在核对运营访问权限…",
        OperationsPageState.Denied => "当前账号没有运营访问权限",
        _ => "暂时无法加载运营工作台"
    };
    /// <summary>
    /// HasLoadedData separates a first check or failure from one that keeps earlier data on hand.
    /// The fallback arms cover every state other than Checking and Denied.
    /// </summary>
    public string AccessMessage => PageState switch
    {
        OperationsPageState.Checking when HasLoadedData => "正在重新核对权限。上次读取的数据仅供参考，操作暂不可用。",
        OperationsPageState.Checking => "正在读取当前账号权限和运营概览，请稍候。",
        OperationsPageState.Denied => "运营访问未获授权，已清除本页数据。权限调整后可重新加载，也可以返回助手。",
        _ when HasLoadedData => "当前无法重新确认权限。保留上次成功读取的数据供参考，操作已暂停；恢复服务连接后请重新加载。",
        _ => "未能确认运营权限或读取概览。请检查服务连接后重新加载。"
    };
    public bool ConfirmChange
    {
        // The tick cannot be set while access is not allowed; assigning true then stores false.
        get => _confirmChange; set => SetProperty(ref _confirmChange, value && IsAccessAllowed);
    }
    public bool CanManageAccess
    {
        get => _canManageAccess;
        private set => SetProperty(ref _canManageAccess, value);
    }
    public bool CanViewOperations => Allowed("ViewOperations");
    public bool CanManageActors => Allowed("ManageActors");
    public bool UseLocalDevelopmentCredentialManagement => Uri.TryCreate(Client.BaseUrl, UriKind.Absolute, out var baseUrl) && baseUrl.IsLoopback && baseUrl.Scheme == Uri.UriSchemeHttp;
    public bool CanViewAudit => Allowed("ViewAudit");
    public bool CanReviewTasks => Allowed("ReviewTask");
    public bool CanPrecheck => Allowed("PrecheckDelivery");
    public bool CanResolveDisputes => Allowed("ResolveDispute");
    public bool CanCloseTasks => Allowed("CloseTask");
    public bool CanViewConfiguration => Allowed("ViewBusinessAgentConfiguration");
    public bool CanManageConfiguration => Allowed("ManageBusinessAgentConfiguration");
    public bool CanManageMessages => Allowed("ManageSystemMessages");
    public bool CanManageRewards => Allowed("ManagePlatformRewards");
    public string OverviewText { get => _overviewText; private set => SetProperty(ref _overviewText, value); }
    public string AuditTaskId { get => _auditTaskId; set => SetProperty(ref _auditTaskId, value); }
    public bool IncludeProcessed { get => _includeProcessed; set => SetProperty(ref _includeProcessed, value); }
    public OperationsRow? SelectedAudit { get => _selectedAudit; set { SetProperty(ref _selectedAudit, value); OnPropertyChanged(nameof(AuditDetail)); } }
    public string AuditDetail => SelectedAudit?.Detail ?? "选择日志可查看任务、操作人、请求编号与完整审计信息。";

    /// <summary>
    /// Verifies access and refreshes the overview. It calls base.RunAsync directly because the
    /// private RunAsync refuses while the page is not Allowed, which is the case during Checking.
    /// After each request it checks disposal and that the client's actor is still the one captured
    /// at the start. Any mismatch, a denied access response or capabilities without ViewOperations
    /// ends in DenyAccess.
    /// </summary>
    public Task LoadAsync() => base.RunAsync(async () =>
    {
        ConfirmChange = false;
        ConfirmWithdrawalRulesChange = false;
        SetPageState(OperationsPageState.Checking);
        Report(string.Empty, false);
        var operatorId = Client.ActorId;
        try
        {
            var access = await Client.GetOperationsAccessAsync(Token).ConfigureAwait(true);
            if (IsDisposed) { return; }
            if (!access.Granted || access.ActorId != operatorId || Client.ActorId != operatorId) { DenyAccess(); return; }
            var capabilities = await Client.GetCapabilitiesAsync(Token).ConfigureAwait(true);
            if (IsDisposed) { return; }
            if (capabilities.ActorId != operatorId || Client.ActorId != operatorId
                || !capabilities.Actions.Contains("ViewOperations", StringComparer.OrdinalIgnoreCase))
            { DenyAccess(); return; }
            var overview = await Client.GetOperationsOverviewAsync(Token).ConfigureAwait(true);
            if (IsDisposed) { return; }
            if (Client.ActorId != operatorId) { DenyAccess(); return; }
            // A capability set that differs from the cached one, compared case-insensitively,
            // wipes all protected data before the new set is adopted. Example: cached
            // {ViewOperations, ManageActors} and new {ViewOperations} differ, so lists and inputs
            // are cleared; an identical set keeps them. On the first load the cache is empty, so
            // the clear runs.
            if (!_actions.SetEquals(capabilities.Actions)) { ClearProtectedData(); }
            // Also drops withdrawal rules read under a different actor or access token.
            ClearWithdrawalRulesForChangedSession();
            _actions.UnionWith(capabilities.Actions);
            CanManageAccess = access.CanManageAccess;
            OverviewText =
                $"任务 {overview.TotalTasks} · 待接取 {overview.AwaitingClaim} · 进行中 {overview.InProgress} · 待预检 {overview.AwaitingPrecheck} · 待验收 {overview.AwaitingAcceptance}" +
                $"\n待关闭 {overview.AwaitingClose} · 争议 {overview.Disputed} · 已关闭 {overview.Closed} · 已取消 {overview.Cancelled}" +
                $"\n用户 {overview.TotalActors} · 运营 {overview.OperationsActors} · 停用 {overview.InactiveActors} · 待人工 {overview.PendingHumanActions}" +
                $"\n声明奖励 {overview.RewardDeclared:0.00} · 已结算 {overview.RewardSettled:0.00} · 今日审计 {overview.AuditToday}" +
                $"\n更新时间 {overview.GeneratedAt.ToLocalTime():yyyy/MM/dd HH:mm:ss}";
            HasLoadedData = true;
            NotifyPermissions();
            SetPageState(OperationsPageState.Allowed);
            Report("运营权限和概览已刷新。各页签按实际权限开放，提交时由服务端重新校验。", false);
        }
        catch (MilanorApiException error) when (error.IsForbidden || error.IsUnauthorized)
        {
            // Forbidden or unauthorized clears all protected data and marks the page Denied; the
            // exception is then rethrown to the base RunAsync.
            if (!IsDisposed) { DenyAccess(); }
            throw;
        }
        catch (Exception error) when (error is MilanorApiException or HttpRequestException or IOException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // The other listed failures set Error without clearing data, so HasLoadedData keeps
            // earlier results while actions stay paused.
            if (!IsDisposed) { SetPageState(OperationsPageState.Error); }
            throw;
        }
    });

    /// <summary>
    /// Stores the state and raises every property computed from it, including CanUseOperations,
    /// which also drives the withdrawal-rule command watcher.
    /// </summary>
    private void SetPageState(OperationsPageState state)
    {
        _pageState = state;
        OnPropertyChanged(nameof(PageState)); OnPropertyChanged(nameof(IsAccessAllowed));
        OnPropertyChanged(nameof(CanUseOperations)); OnPropertyChanged(nameof(HasAccessNotice));
        OnPropertyChanged(nameof(AccessTitle)); OnPropertyChanged(nameof(AccessMessage));
    }

    private void NotifyPermissions()
    {
        foreach (var name in new[]
        {
            nameof(CanViewOperations), nameof(CanManageActors), nameof(CanViewAudit), nameof(CanReviewTasks), nameof(CanPrecheck),
            nameof(CanResolveDisputes), nameof(CanCloseTasks), nameof(CanViewConfiguration),
            nameof(CanManageConfiguration), nameof(CanManageMessages),
            nameof(CanManageRewards), nameof(CanManageWithdrawalRules)
        }) { OnPropertyChanged(name); }
    }

    /// <summary>
    /// Removes every capability, list, selection, input and cached key, and resets each section. It
    /// then re-announces all permission flags so bindings read the emptied capability set.
    /// </summary>
    private void ClearProtectedData()
    {
        _actions.Clear(); CanManageAccess = false; ConfirmChange = false;
        Audit.Clear(); Outbox.Clear(); SelectedAudit = null; AuditTaskId = string.Empty; IncludeProcessed = false;
        OverviewText = "请刷新运营概览。";
        ResetTaskData(); ResetAccountData(); ResetContentData(); ResetWithdrawalRulesData();
        _operationIds.Clear();
        HasLoadedData = false;
        NotifyPermissions();
    }

    /// <summary>
    /// Clears everything before switching to Denied, so no earlier data remains in the collections
    /// under the denial state.
    /// </summary>
    private void DenyAccess()
    {
        ClearProtectedData();
        SetPageState(OperationsPageState.Denied);
        Report("当前账号没有运营后台访问权限。", true);
    }

    /// <summary>
    /// Gate for the section commands. When disposed or already busy, it returns a completed task
    /// without a message; when the page is not Allowed, it reports and returns. Otherwise the
    /// action runs under the base RunAsync with the optional success text.
    /// </summary>
    private Task RunAsync(Func<Task> action, string? success = null)
    {
        if (IsDisposed || IsBusy) { return Task.CompletedTask; }
        if (!IsAccessAllowed) { Report("请先重新加载并确认运营访问权限。", true); return Task.CompletedTask; }
        return base.RunAsync(async () =>
        {
            await action();
        }, success);
    }

    private bool Allowed(string action) => _actions.Contains(action);

    /// <summary>
    /// Throws ArgumentException when the page is not Allowed or the named action is missing from
    /// _actions; the capability lookup is case-insensitive.
    /// </summary>
    private void Require(string action)
    {
        if (!IsAccessAllowed) { throw new ArgumentException("请先重新加载并确认运营访问权限。"); }
        if (!Allowed(action)) { throw new ArgumentException($"当前账号缺少 {action} 操作权限，请刷新权限或联系管理员。"); }
    }

    private void Confirm(string action)
    {
        Require(action);
        if (!ConfirmChange) { throw new ArgumentException("请核对当前选择、填写内容并勾选本页底部的确认后，再执行变更。"); }
        // A second save must be an explicit second action. Keeping the flag
        // true would turn a timeout, double-click, or key retry into another
        // irreversible business mutation without a fresh human confirmation.
        ConfirmChange = false;
    }

    /// <summary>
    /// SetProperty that also consumes the confirmation and forgets every cached operation key when
    /// the value actually changes. Example: after a timeout on create-actor, retrying without edits
    /// reuses its key, while changing NewActorId first gives the retry a new key.
    /// </summary>
    private void Edit<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (SetProperty(ref field, value, name)) { ConfirmChange = false; _operationIds.Clear(); }
    }

    /// <summary>
    /// Returns the cached key for the action name, creating it with NewOperation on first use.
    /// </summary>
    private string OperationKey(string action)
    {
        if (!_operationIds.TryGetValue(action, out var key)) { _operationIds[action] = key = NewOperation(action); }
        return key;
    }

    /// <summary>
    /// Clears the collection and adds rows one at a time. The source query, including any filter
    /// reading current inputs, is enumerated only here.
    /// </summary>
    private static void Replace(ObservableCollection<OperationsRow> target, IEnumerable<OperationsRow> rows)
    {
        target.Clear(); foreach (var row in rows) { target.Add(row); }
    }

    /// <summary>
    /// Data is cleared after base disposal; the early return makes a second call do nothing.
    /// </summary>
    public override void Dispose()
    {
        if (IsDisposed) { return; }
        base.Dispose();
        ClearProtectedData();
    }

    private async Task LoadAuditCoreAsync()
    {
        Require("ViewAudit");
        // An empty audit task id reads all entries. Any other text must be a GUID; Guid.Parse
        // throws FormatException otherwise, before the request is sent.
        Guid? taskId = string.IsNullOrWhiteSpace(AuditTaskId) ? null : Guid.Parse(AuditTaskId.Trim());
        var items = await Client.GetOperationsAuditAsync(taskId, Token).ConfigureAwait(true);
        Replace(Audit, items.OrderByDescending(item => item.OccurredAt).Select(item =>
            new OperationsRow(item.Id.ToString(), $"{item.OccurredAt.ToLocalTime():yyyy/MM/dd HH:mm:ss} · {Display.Event(item.Action)} · {item.ActorId}",
                $"任务：{item.TaskId}\n请求：{item.RequestId}\n幂等键：{item.IdempotencyKey}\n{string.Join("\n", item.Metadata.Select(pair => pair.Key + "：" + pair.Value))}", item)));
        Report($"已读取 {items.Count} 条审计记录。", false);
    }
}
