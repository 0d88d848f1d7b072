/*
 * Drives the detail screen for one task. LoadAsync fetches the task, falling back to the candidate
 * view when access is forbidden, and Apply copies it into observable collections, computed flags
 * and commands for claiming, confirming engagement, submitting deliveries with uploaded files,
 * reviewing, disputing and editing, cancelling or closing. Each server action runs through
 * RunActionAsync, uses an operation key cached per request identity in Key, and ends with a
 * reload. A second part runs a local delegation flow through ClaimantDelegationSession: pairing,
 * starting a run, polling, plan approval, importing the result as a draft, and a locally stored
 * pending submission. Counters (_loadGeneration, deliveryDraftVersion, _delegationSelection,
 * _submissionReadGeneration) make async work started for an earlier load, draft or assignment stop
 * without touching current state. Dispose cancels the one shared token.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Client.Avalonia.Services;
using BraneRen.Milanor.Client.Core;
using BraneRen.Milanor.DaemonAdapter;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

/// <summary>
/// Disposable so that Dispose can cancel the shared token that every request, upload and delegation
/// poll started here is given.
/// </summary>
public sealed class TaskDetailViewModel : ObservableObject, IDisposable
{
    public ObservableCollection<TimelineItemViewModel> Events { get; } = [];
    public ObservableCollection<AssignmentRowViewModel> Assignments { get; } = [];
    public ObservableCollection<string> DisputeStatements { get; } = [];
    /// <summary>
    /// The selector lists (WorkAssignments, Submissions, OpenDisputes) are cleared and refilled
    /// while refreshingChoices is true, so a selection the UI pushes while a list is briefly empty
    /// is ignored by the public setters.
    /// </summary>
    public ObservableCollection<AssignmentChoice> WorkAssignments { get; } = [];
    public ObservableCollection<SubmissionChoice> Submissions { get; } = [];
    /// <summary>
    /// Uploaded file references for the current delivery draft; the list is cleared whenever
    /// deliveryDraftVersion is bumped, so it only holds files added for the draft being edited.
    /// </summary>
    public ObservableCollection<DeliveryArtifactRequest> PendingArtifacts { get; } = [];
    public ObservableCollection<string> VersionHistory { get; } = [];
    public ObservableCollection<DisputeResponse> OpenDisputes { get; } = [];
    public ObservableCollection<ArtifactChoice> ReviewedFiles { get; } = [];
    private AssignmentChoice? selectedWork;
    private DisputeResponse? selectedDispute;
    private SubmissionChoice? selectedSubmission;
    private ArtifactChoice? selectedFile;
    private readonly MilanorApiClient _client;
    private readonly string _actorId;
    private readonly IMilanorNavigator _navigator;
    /// <summary>
    /// One token source for all requests and background loops; Dispose cancels it, and the handlers
    /// below swallow the resulting OperationCanceledException when _disposed is set.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Maps a request identity string to a generated operation key, so sending an identical request
    /// again within this view model's lifetime reuses the key instead of creating a new one.
    /// </summary>
    private readonly Dictionary<string, string> operationKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Built-in labels for known requirement keys. LoadFieldLabelsAsync adds or overwrites entries
    /// from the task template's schema, and FormatValues falls back to a generic label for keys
    /// found in neither. The dictionary is not cleared between loads.
    /// </summary>
    private readonly Dictionary<string, string> fieldLabels = new(StringComparer.Ordinal)
    {
        ["modality"] = "执行方式",
        ["goal"] = "任务目标",
        ["time_window"] = "执行时段",
        ["acceptance_criteria"] = "验收要求",
        ["location"] = "服务地点",
        ["service"] = "服务内容",
        ["asset_kind"] = "成果类型",
        ["quantity"] = "数量",
        ["budget"] = "预算",
    };
    private TaskResponse? _task;
    private bool _disposed;
    /// <summary>
    /// While true, the public SelectedWork, SelectedSubmission and SelectedDispute setters ignore
    /// writes; only the private Set methods change the selection.
    /// </summary>
    private bool refreshingChoices;
    private bool _isLoading;
    /// <summary>
    /// Incremented by every LoadAsync call; a load only applies its result while its captured value
    /// still equals this field.
    /// </summary>
    private long _loadGeneration;
    private string _loadError = string.Empty;
    private string _detailStatusText = string.Empty;
    private bool _detailStatusIsError;
    private bool _detailStatusIsSuccess;
    private string _disputeReasonText = string.Empty;
    private string _disputeStatement = string.Empty;
    private bool _hasAssignments;
    private bool _hasDispute;
    public DisputeResponse? SelectedDispute
    {
        get => selectedDispute;
        set
        {
            // Ignores the null or stale value a bound selector pushes while OpenDisputes is being
            // rebuilt in ApplyBusinessActions.
            if (refreshingChoices)
            {
                return;
            }

            SetSelectedDispute(value);
        }
    }

    public ArtifactChoice? SelectedFile
    {
        get => selectedFile;
        set => SetProperty(ref selectedFile, value);
    }

    public AssignmentChoice? SelectedWork
    {
        get => selectedWork;
        set
        {
            if (refreshingChoices)
            {
                return;
            }

            SetSelectedWork(value);
        }
    }

    /// <summary>
    /// Central path for changing the selected assignment, used both by the public setter and after
    /// each reload. A different assignment resets the whole delivery and delegation draft; the same
    /// assignment keeps it.
    /// </summary>
    private void SetSelectedWork(AssignmentChoice? value)
    {
        // Compares ids, not references, because each reload creates new AssignmentChoice objects;
        // null to null also counts as the same work.
        var sameWork = selectedWork?.Value.Id == value?.Value.Id;
        // SetProperty returns false when the value is unchanged, and the notification is raised
        // anyway so a selector whose list was just refilled shows the kept choice again.
        if (!SetProperty(ref selectedWork, value, nameof(SelectedWork)))
        {
            OnPropertyChanged(nameof(SelectedWork));
        }
        // Switching to another assignment bumps deliveryDraftVersion, which makes uploads and
        // submissions still in flight for the old draft stop, then clears the draft and reloads
        // delegation state for the new assignment.
        if (!sameWork)
        {
            deliveryDraftVersion++;
            PendingArtifacts.Clear();
            DeliveryContent = string.Empty;
            DeliveryQuantity = "1";
            SelectDelegationAssignment();
            OnPropertyChanged(nameof(PendingArtifactsSummary));
        }
        // For the same assignment the previously chosen submission number is kept; for a new one
        // null is passed, so RefreshSubmissions picks the newest submission.
        RefreshSubmissions(sameWork ? SelectedSubmission?.Value.Number : null);
        NotifyActions();
    }

    public SubmissionChoice? SelectedSubmission
    {
        get => selectedSubmission;
        set
        {
            if (refreshingChoices)
            {
                return;
            }

            SetSelectedSubmission(value);
        }
    }

    private string deliveryContent = string.Empty;
    public string DeliveryContent
    {
        get => deliveryContent;
        set
        {
            // Only when the text really changed are the dependent flags re-raised; the submit
            // button depends on whether a description is present.
            if (!SetProperty(ref deliveryContent, value))
            {
                return;
            }

            OnPropertyChanged(nameof(NeedsDeliveryDescription));
            OnPropertyChanged(nameof(CanConfirmDelivery));
        }
    }
    /// <summary>
    /// Backing text for the delivery quantity; it stays a string so any input can be typed and is
    /// only parsed by ReadDeliveryUnits at submit time.
    /// </summary>
    private string quantity = "1";
    public string DeliveryQuantity { get => quantity; set => SetProperty(ref quantity, value); }
    private string reason = string.Empty;
    public string ReasonInput { get => reason; set => SetProperty(ref reason, value); }
    private string reworkReason = string.Empty;
    public string ReworkReason
    {
        get => reworkReason;
        set
        {
            // RequestReworkCommand is only enabled with a non-blank rework reason, so every change
            // to the text re-evaluates it.
            if (SetProperty(ref reworkReason, value))
            {
                RequestReworkCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    private string editTitle = string.Empty;
    public string EditTitle { get => editTitle; set => SetProperty(ref editTitle, value); }
    private string editDescription = string.Empty;
    public string EditDescription { get => editDescription; set => SetProperty(ref editDescription, value); }
    private bool reviewed;
    /// <summary>
    /// The requester's confirmation that the selected submission was reviewed;
    /// AcceptSelectedCommand and RequestReworkCommand require it. It is reset when the submission
    /// changes, when the task revision changes and after each task command.
    /// </summary>
    public bool Reviewed
    {
        get => reviewed;
        set
        {
            if (SetProperty(ref reviewed, value))
            {
                NotifyActions();
            }
        }
    }
    /// <summary>
    /// Editing is open only to the requester, only in VersionConfirmed or InProgress, and only
    /// while no assignment is in any of the six listed states.
    /// </summary>
    public bool CanEdit => _task?.RequesterId == _actorId &&
        _task.Status is "VersionConfirmed" or "InProgress" &&
        !_task.Assignments.Any(item => item.Status is "Claimed" or "EngagementConfirmed" or "Submitted" or "PreChecked" or "Accepted" or "Disputed");
    /// <summary>
    /// The requester may cancel in any of the five listed states; CancelTaskCommand also needs a
    /// reason through RequireReason.
    /// </summary>
    public bool CanCancel => _task?.RequesterId == _actorId && _task.Status is "Published" or "PendingReview" or "Clarifying" or "VersionConfirmed" or "InProgress";
    public bool CanClose => _task?.RequesterId == _actorId && _task.Status is "Completed" or "InProgress";
    /// <summary>
    /// True for the actor's own assignment while it is Claimed, EngagementConfirmed or Submitted,
    /// so a new submission can follow an earlier one.
    /// </summary>
    public bool CanSubmitSelected => SelectedWork?.Value.SupplierId == _actorId && SelectedWork.Value.Status is "Claimed" or "EngagementConfirmed" or "Submitted";
    /// <summary>
    /// The draft area shows while the actor can submit or a pending delegated submission awaits a
    /// retry; it is editable only when no such pending submission exists, since a retry resends the
    /// stored request unchanged.
    /// </summary>
    public bool ShowDeliveryDraft => CanSubmitSelected || HasPendingDelegatedSubmission;
    public bool ShowEditableDeliveryDraft => CanSubmitSelected && !HasPendingDelegatedSubmission;
    /// <summary>
    /// With a delegation session the draft stays locked until the local pending-submission record
    /// has been read, so a stored retry cannot be overlooked; it is also locked while a submission
    /// is running.
    /// </summary>
    public bool CanEditDeliveryDraft => ShowEditableDeliveryDraft &&
        (_claimantDelegation is null || _submissionLoaded) &&
        !SubmitSelectedCommand.IsRunning;
    public string SubmitDeliveryLabel => HasPendingDelegatedSubmission ? "确认重试原交付" : "确认提交本次交付";
    /// <summary>
    /// Shows the stored request's content, quantity and attachment names, the exact values a retry
    /// will resend; attachments without a name show their kind.
    /// </summary>
    public string PendingDelegatedSubmissionPreview
    {
        get
        {
            var submission = _pendingDelegatedSubmission?.Request;
            return submission is null ? "" : $"交付说明：{submission.Content}\n交付数量：{submission.Quantity}\n交付附件：{string.Join("；", submission.Artifacts?.Select(item => item.Name ?? item.Kind) ?? [])}";
        }
    }
    /// <summary>
    /// Offered while the assignment is Claimed, to the requester or the assigned supplier, until
    /// the actor's own confirmation event appears in the task history.
    /// </summary>
    public bool CanConfirmSelectedEngagement
    {
        get
        {
            var assignment = SelectedWork?.Value;
            return assignment?.Status == "Claimed" &&
                (_task?.RequesterId == _actorId || assignment.SupplierId == _actorId) &&
                !HasConfirmedEngagement(assignment.Id);
        }
    }
    /// <summary>
    /// Empty for anyone who is neither the requester nor the assignment's supplier, and for states
    /// other than Claimed after the actor's own confirmation or EngagementConfirmed.
    /// </summary>
    public string EngagementStatus
    {
        get
        {
            var assignment = SelectedWork?.Value;
            if (assignment is null || (_task?.RequesterId != _actorId && assignment.SupplierId != _actorId))
            {
                return string.Empty;
            }

            return assignment.Status switch
            {
                "Claimed" when HasConfirmedEngagement(assignment.Id) => "你已确认合作条件，等待对方确认。",
                "EngagementConfirmed" => "双方已确认合作条件。",
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// Review needs the requester, an assignment in Submitted or PreChecked and a chosen submission
    /// version.
    /// </summary>
    public bool CanReviewSelected => _task?.RequesterId == _actorId &&
        SelectedWork?.Value.Status is "Submitted" or "PreChecked" &&
        SelectedSubmission is not null;
    /// <summary>
    /// Either side of the selected assignment can open a dispute while it is Submitted or
    /// PreChecked.
    /// </summary>
    public bool CanDisputeSelected => SelectedWork is not null &&
        (_task?.RequesterId == _actorId || SelectedWork.Value.SupplierId == _actorId) &&
        SelectedWork.Value.Status is "Submitted" or "PreChecked";
    public string ReviewedContent => SelectedSubmission?.Value.Content ?? "请选择接取单和提交版本后审阅。";
    public bool CanSwitchWork => WorkAssignments.Count > 1;
    public bool HasReviewedFiles => ReviewedFiles.Count > 0;
    /// <summary>
    /// The shared reason box is needed when dispute or cancel is possible, because both read it
    /// through RequireReason.
    /// </summary>
    public bool NeedsActionReason => CanDisputeSelected || CanCancel;
    public bool HasTaskManagementActions => NeedsActionReason || CanClose || CanEdit;
    /// <summary>
    /// Lists artifacts that have no URI or carry inline content, one per line; for example Name
    /// "spec" with Content "abc" gives "spec：abc", and a null Name falls back to Kind. Linked files
    /// without content are listed in ReviewedFiles instead.
    /// </summary>
    public string ReviewedArtifacts => string.Join(Environment.NewLine,
        SelectedSubmission?.Value.Artifacts?
            .Where(item => string.IsNullOrWhiteSpace(item.Uri) || !string.IsNullOrWhiteSpace(item.Content))
        .Select(item => (item.Name ?? item.Kind) + (item.Content is null ? string.Empty : "：" + item.Content))
        ?? []);
    /// <summary>
    /// Prefers the task version the selected assignment was claimed on, so the supplier sees the
    /// terms they accepted rather than a later edit.
    /// </summary>
    public string RequirementsDescription => DelegationTaskVersion?.Description ?? Description;
    public string RequirementsVersion
    {
        get
        {
            var version = DelegationTaskVersion;
            // For a version number of 3 this reads as the claimed version label followed by "第 3
            // 版"; without a matching version it is empty.
            return version is null ? "" : $"接取版本 · 第 {version.Number} 版";
        }
    }
    public string AssignmentDeadline => SelectedWork?.Value.DueAt is { } deadline ? Display.Date(deadline) : "";
    /// <summary>
    /// Requirements come from the claimed version when one matches, otherwise from the task itself;
    /// the summary and the acceptance criteria below both read this.
    /// </summary>
    private string? RequirementsJson => DelegationTaskVersion?.RequirementsJson ?? _task?.RequirementsJson;
    public string RequirementsSummary => FormatValues(RequirementsJson, omitAcceptanceCriteria: true);
    public string DeliverySpecSummary => FormatValues(DelegationTaskVersion?.DeliverySpecJson ?? _task?.DeliverySpecJson);
    /// <summary>
    /// Returns the acceptance_criteria member as text (a JSON string gives its plain value); a
    /// missing member, a non-object root or malformed JSON gives an empty string.
    /// </summary>
    public string AcceptanceCriteria
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RequirementsJson))
            {
                return string.Empty;
            }

            try
            {
                using var document = JsonDocument.Parse(RequirementsJson);
                return document.RootElement.ValueKind is JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("acceptance_criteria", out var criteria)
                    ? criteria.ToString()
                    : string.Empty;
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }
    }

    public bool HasPendingArtifacts => PendingArtifacts.Count > 0;
    /// <summary>
    /// The empty-attachments hint is hidden as soon as there is either an uploaded file or an
    /// imported delegated draft.
    /// </summary>
    public bool ShowEmptyDeliveryAttachments => !HasPendingArtifacts && !HasDelegatedDraft;
    public bool NeedsDeliveryDescription => string.IsNullOrWhiteSpace(DeliveryContent);
    /// <summary>
    /// A pending delegated submission can be retried without a description because the stored
    /// request already contains its content.
    /// </summary>
    public bool CanConfirmDelivery => (HasPendingDelegatedSubmission || !NeedsDeliveryDescription) &&
        SubmitSelectedCommand.CanExecute(null);
    internal PendingDelegatedSubmission? PendingDeliveryConfirmation =>
        _pendingDelegatedSubmission;
    public string SubmissionCount => $"{Submissions.Count} 次提交";
    public bool HasSubmissions => Submissions.Count > 0;
    internal int? TaskRevision => _task?.Revision;
    /// <summary>
    /// Joins pending file names, using Kind when Name is null, and appends the delegated draft with
    /// a marker that it is uploaded at submit time; with neither, a placeholder is returned.
    /// </summary>
    public string PendingArtifactsSummary
    {
        get
        {
            var names = PendingArtifacts.Select(item => item.Name ?? item.Kind).ToList();
            var draft = _delegatedDraft;
            if (draft is not null)
            {
                names.Add(draft.Artifact.Name + "（行之成果，提交时上传）");
            }
            return names.Count == 0 ? "尚未添加交付材料。" : string.Join("；", names);
        }
    }

    /// <summary>
    /// These commands are assigned in InitializeBusinessActions; null! only covers the time before
    /// the constructor runs it.
    /// </summary>
    public AsyncRelayCommand SubmitSelectedCommand { get; private set; } = null!;
    public AsyncRelayCommand ConfirmEngagementCommand { get; private set; } = null!;
    public AsyncRelayCommand AcceptSelectedCommand { get; private set; } = null!;
    public AsyncRelayCommand RequestReworkCommand { get; private set; } = null!;
    public AsyncRelayCommand OpenDisputeCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveEditCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelTaskCommand { get; private set; } = null!;
    public AsyncRelayCommand CloseTaskCommand { get; private set; } = null!;

    /// <summary>
    /// Adds template field labels for display. It finds the template by the task's template version
    /// id, falling back to the task type key, and does nothing when the task has no template
    /// version id.
    /// </summary>
    private async Task LoadFieldLabelsAsync(TaskResponse task,
        long generation, CancellationToken cancellationToken)
    {
        if (task.TaskTemplateVersionId is not { } templateId)
        {
            return;
        }
        try
        {
            var templates = await _client.GetTaskTemplatesAsync(cancellationToken);
            // A newer LoadAsync may have started while templates were fetched; the labels of this
            // older load are then not applied.
            if (!IsCurrentLoad(generation))
            {
                return;
            }
            var template = templates.FirstOrDefault(item => item.Id == task.TaskTemplateVersionId)
                ?? templates.FirstOrDefault(item => item.Key == task.TaskTypeKey);
            if (template is null)
            {
                return;
            }
            foreach (var field in template.Schema.Fields)
            {
                fieldLabels[field.Key] = field.Label;
            }
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException
            or JsonException)
        {
            // A missing template label only affects display.
        }
    }

    /// <summary>
    /// Wires the business commands and their enable rules. Each command's failures are turned into
    /// the detail status message by the shared ExecutionFailed handler at the end.
    /// </summary>
    private void InitializeBusinessActions()
    {
        PendingArtifacts.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasPendingArtifacts));
            OnPropertyChanged(nameof(ShowEmptyDeliveryAttachments));
            OnPropertyChanged(nameof(PendingArtifactsSummary));
        };
        // Submit stays disabled during delegation work or a file upload. A pending delegated
        // submission can always be retried; otherwise the actor must be able to submit, the local
        // pending record must be read when a session exists, and an imported delegated draft must
        // be marked reviewed.
        SubmitSelectedCommand = new(SubmitSelectedAsync, () => !_delegationBusy &&
            !uploadingDeliveryFile &&
            (HasPendingDelegatedSubmission ||
                (CanSubmitSelected && (_claimantDelegation is null || _submissionLoaded) &&
                    (!HasDelegatedDraft || ReviewedDelegatedDraft))));
        // CanEditDeliveryDraft, CanConfirmDelivery and RemoveDelegatedDraftCommand read this
        // command's state, so they are re-raised whenever it reports a can-execute change.
        SubmitSelectedCommand.CanExecuteChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanEditDeliveryDraft));
            OnPropertyChanged(nameof(CanConfirmDelivery));
            RemoveDelegatedDraftCommand.RaiseCanExecuteChanged();
        };
        ConfirmEngagementCommand = new(ConfirmSelectedEngagementAsync, () => CanConfirmSelectedEngagement);
        AcceptSelectedCommand = new(() => ReviewAsync(false), () => CanReviewSelected && Reviewed);
        RequestReworkCommand = new(() => ReviewAsync(true), () => CanReviewSelected && Reviewed && !string.IsNullOrWhiteSpace(ReworkReason));
        // RequireReason runs while the request is built, before CommandAsync starts, so a blank
        // reason is not caught by RunActionAsync and reaches the ExecutionFailed handler below
        // instead.
        OpenDisputeCommand = new(() => CommandAsync("dispute", new OpenDisputeRequest(_actorId, SelectedWork!.Value.Id, RequireReason())), () => CanDisputeSelected);
        // Edits and cancellation send the displayed task revision with the request, so they apply
        // to the version the user saw.
        SaveEditCommand = new(() => CommandAsync("update", new UpdateTaskRequest(_actorId, EditTitle, EditDescription, _task!.Revision)), () => CanEdit);
        CancelTaskCommand = new(() => CommandAsync("cancel", new CancelTaskRequest(_actorId, RequireReason(), _task!.Revision)), () => CanCancel);
        CloseTaskCommand = new(() => CommandAsync("close", new CloseTaskRequest(_actorId)), () => CanClose);
        foreach (var command in new[] { SubmitSelectedCommand, ConfirmEngagementCommand, AcceptSelectedCommand,
            RequestReworkCommand, OpenDisputeCommand, SaveEditCommand, CancelTaskCommand, CloseTaskCommand })
        {
            // Shows a failed command's message unless the view is disposed or the failure is a
            // cancellation.
            command.ExecutionFailed += (_, exception) =>
            {
                if (_disposed || exception is OperationCanceledException)
                {
                    return;
                }
                DetailStatusText = exception.Message;
                DetailStatusIsError = true;
            };
        }
    }

    /// <summary>
    /// Rebuilds the selector lists from a freshly loaded task and restores selections. Ids are
    /// captured first because the rebuild replaces every choice object.
    /// </summary>
    private void ApplyBusinessActions(TaskResponse task)
    {
        var selected = SelectedWork?.Value.Id;
        var disputeId = SelectedDispute?.Id;
        refreshingChoices = true;
        try
        {
            WorkAssignments.Clear();
            foreach (var assignment in task.Assignments)
            {
                WorkAssignments.Add(new(assignment));
            }
            OpenDisputes.Clear();
            // Only disputes with status Open are listed; HasDispute in Apply is derived from this
            // list.
            foreach (var dispute in task.Disputes.Where(item => item.Status == "Open"))
            {
                OpenDisputes.Add(dispute);
            }
        }
        finally
        {
            refreshingChoices = false;
        }

        // Keeps the previously selected assignment if it still exists, otherwise prefers the
        // actor's own assignment, otherwise the first; with no assignments the selection becomes
        // null.
        SetSelectedWork(
            WorkAssignments.FirstOrDefault(item => item.Value.Id == selected)
            ?? WorkAssignments.FirstOrDefault(item => item.Value.SupplierId == _actorId)
            ?? WorkAssignments.FirstOrDefault());
        // Same fallback order for disputes: the previous one, then one on an assignment the actor
        // supplies, then the first open dispute.
        SetSelectedDispute(OpenDisputes.FirstOrDefault(item => item.Id == disputeId)
            ?? OpenDisputes.FirstOrDefault(item => task.Assignments.Any(assignment => assignment.Id == item.AssignmentId && assignment.SupplierId == _actorId))
            ?? OpenDisputes.FirstOrDefault());

        // Each load overwrites the edit fields with the server values, so text typed into them but
        // not saved is replaced.
        EditTitle = task.Title;
        EditDescription = task.Description;
        VersionHistory.Clear();
        foreach (var version in task.Versions)
        {
            VersionHistory.Add($"版本 {version.Number} · {Display.Date(version.CreatedAt)}\n{version.Title}\n{version.Description}");
        }
        NotifyDelegation();
    }

    /// <summary>
    /// Lists the selected assignment's submissions newest first and reselects the given number, or
    /// the newest when that number is null or no longer present.
    /// </summary>
    private void RefreshSubmissions(int? number)
    {
        refreshingChoices = true;
        try
        {
            Submissions.Clear();
            foreach (var submission in (_task?.Submissions ?? [])
                .Where(item => item.AssignmentId == SelectedWork?.Value.Id)
                .OrderByDescending(item => item.Number))
            {
                Submissions.Add(new(submission));
            }
        }
        finally
        {
            refreshingChoices = false;
        }
        SetSelectedSubmission(Submissions.FirstOrDefault(item => item.Value.Number == number) ?? Submissions.FirstOrDefault());
        OnPropertyChanged(nameof(HasSubmissions));
        OnPropertyChanged(nameof(SubmissionCount));
    }

    /// <summary>
    /// A real change of submission resets the review tick and rework reason and rebuilds the file
    /// list, so a review cannot carry over to another version.
    /// </summary>
    private void SetSelectedSubmission(SubmissionChoice? value)
    {
        if (SetProperty(ref selectedSubmission, value, nameof(SelectedSubmission)))
        {
            Reviewed = false;
            ReworkReason = string.Empty;
            RefreshReviewedFiles();
            OnPropertyChanged(nameof(ReviewedContent));
            OnPropertyChanged(nameof(ReviewedArtifacts));
            NotifyActions();
        }
        else
        {
            // Re-raised even when unchanged so a selector emptied during RefreshSubmissions shows
            // the kept submission again.
            OnPropertyChanged(nameof(SelectedSubmission));
        }
    }

    /// <summary>
    /// Sets the dispute and rebuilds its statement list from DisputeResponded events whose
    /// disputeId parses to this dispute's id, oldest first, skipping blank statements.
    /// </summary>
    private void SetSelectedDispute(DisputeResponse? value)
    {
        // The statement being typed is discarded only when a different dispute is chosen; a reload
        // that keeps the same dispute leaves it.
        if (selectedDispute?.Id != value?.Id)
        {
            DisputeStatement = string.Empty;
        }
        if (!SetProperty(ref selectedDispute, value, nameof(SelectedDispute)))
        {
            OnPropertyChanged(nameof(SelectedDispute));
        }
        DisputeReasonText = value is null
            ? string.Empty
            : $"{Display.Actor(value.OpenedBy)} 于 {Display.Date(value.OpenedAt)} 发起：{value.Reason}";
        DisputeStatements.Clear();
        if (_task is not null && value is not null)
        {
            foreach (var statementEvent in _task.Events.Where(
                item => item.Name == "DisputeResponded").OrderBy(item => item.OccurredAt))
            {
                if (statementEvent.Data.TryGetValue("disputeId", out var disputeIdText) &&
                    Guid.TryParse(disputeIdText, out var disputeId) && disputeId == value.Id &&
                    statementEvent.Data.TryGetValue("statement", out var statement) &&
                    !string.IsNullOrWhiteSpace(statement))
                {
                    DisputeStatements.Add(Display.Actor(statementEvent.ActorId) + "：" + statement);
                }
            }
        }
        OnPropertyChanged(nameof(CanRespondDispute));
        RespondDisputeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raises every action-dependent property and command; the null-conditional calls allow this to
    /// run from property setters before the commands are assigned.
    /// </summary>
    private void NotifyActions()
    {
        foreach (var property in new[] { nameof(CanEdit), nameof(CanCancel), nameof(CanClose), nameof(CanSubmitSelected),
            nameof(CanReviewSelected), nameof(CanDisputeSelected), nameof(CanSwitchWork), nameof(HasReviewedFiles),
            nameof(NeedsActionReason), nameof(HasTaskManagementActions), nameof(RequirementsDescription),
            nameof(RequirementsVersion), nameof(AssignmentDeadline),
            nameof(RequirementsSummary), nameof(DeliverySpecSummary), nameof(AcceptanceCriteria),
            nameof(CanConfirmSelectedEngagement), nameof(EngagementStatus), nameof(ShowDeliveryDraft),
            nameof(CanEditDeliveryDraft) })
        {
            OnPropertyChanged(property);
        }
        SubmitSelectedCommand?.RaiseCanExecuteChanged();
        AcceptSelectedCommand?.RaiseCanExecuteChanged();
        RequestReworkCommand?.RaiseCanExecuteChanged();
        OpenDisputeCommand?.RaiseCanExecuteChanged();
        ConfirmEngagementCommand?.RaiseCanExecuteChanged();
        SaveEditCommand?.RaiseCanExecuteChanged();
        CancelTaskCommand?.RaiseCanExecuteChanged();
        CloseTaskCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// True only if this actor recorded an EngagementPartyConfirmed event whose assignmentId parses
    /// to the given id; with no loaded task the null result compares false.
    /// </summary>
    private bool HasConfirmedEngagement(Guid assignmentId) => _task?.Events.Any(item =>
        item.Name == "EngagementPartyConfirmed" &&
        item.ActorId == _actorId &&
        item.Data.TryGetValue("assignmentId", out var value) &&
        Guid.TryParse(value, out var id) &&
        id == assignmentId) == true;

    /// <summary>
    /// Confirms the selected engagement with the displayed revision as the expected revision.
    /// </summary>
    private Task ConfirmSelectedEngagementAsync()
    {
        if (!CanConfirmSelectedEngagement || _task is null || SelectedWork is not { } work)
        {
            return Task.CompletedTask;
        }
        var request = new ConfirmEngagementRequest(_actorId, work.Value.Id, null, _task.Revision);
        // The key identity includes the assignment and revision, for example
        // "confirm-engagement:<id>:7", so a retry at the same revision reuses its key and a later
        // revision gets a new one.
        var operationId = Key($"confirm-engagement:{request.AssignmentId:D}:{request.ExpectedRevision}");
        return RunActionAsync(() => _client.ConfirmEngagementAsync(TaskId, request, operationId, _cancellation.Token),
            "已记录本次合作确认。");
    }

    /// <summary>
    /// Lets the supplier pick files and uploads them into the current draft. The assignment, draft
    /// version and token are captured first, and the uploading flag disables submit until the
    /// finally block clears it.
    /// </summary>
    internal async Task AddDeliveryFilesAsync(Func<Task<IReadOnlyList<string>>> selectFiles)
    {
        if (_disposed || !CanEditDeliveryDraft || uploadingDeliveryFile)
        {
            return;
        }

        var assignmentId = SelectedWork!.Value.Id;
        var version = deliveryDraftVersion;
        var token = _cancellation.Token;
        uploadingDeliveryFile = true;
        SubmitSelectedCommand.RaiseCanExecuteChanged();
        try
        {
            var paths = await selectFiles();
            // An empty selection, such as a cancelled picker, ends quietly without changing the
            // status message.
            if (paths.Count == 0)
            {
                return;
            }
            foreach (var path in paths)
            {
                // The draft is re-checked before and after every await, so files chosen for a
                // draft that was replaced or locked meanwhile are not added.
                if (!IsCurrentDraft())
                {
                    return;
                }
                // The size is checked before reading: 10485760 bytes is 10 × 1024 × 1024, that is
                // 10 MB. A larger file throws and stops the rest of the list; files added before
                // it stay in the draft.
                if (new FileInfo(path).Length > 10485760L)
                {
                    throw new InvalidOperationException("单个交付文件不能超过 10 MB。");
                }
                var bytes = await File.ReadAllBytesAsync(path, token);
                if (!IsCurrentDraft())
                {
                    return;
                }
                var digest = Convert.ToHexString(SHA256.HashData(bytes));
                var response = await _client.UploadDeliveryArtifactAsync(
                    TaskId, assignmentId, Path.GetFileName(path), "application/octet-stream",
                    bytes, Key($"upload:{assignmentId}:{path}:{digest}"), token);
                if (!IsCurrentDraft())
                {
                    return;
                }
                var upload = JsonSerializer.Deserialize<DeliveryArtifactUploadResponse>(
                    response, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
                // Deduplicates by the URI the server returned, so the same uploaded file is listed
                // once; its metadata records the hash, size and content type.
                if (PendingArtifacts.All(artifact => artifact.Uri != upload.Uri))
                {
                    PendingArtifacts.Add(new(
                        "file", upload.Name, upload.Uri, null,
                        JsonSerializer.Serialize(new
                        {
                            upload.Sha256,
                            upload.Size,
                            upload.ContentType
                        })));
                }
            }
            DetailStatusText = "已添加交付文件。";
            DetailStatusIsError = false;
            DetailStatusIsSuccess = true;
        }
        finally
        {
            uploadingDeliveryFile = false;
            SubmitSelectedCommand.RaiseCanExecuteChanged();
        }

        // Returns false silently after disposal; otherwise, if the draft version changed or
        // editing is no longer allowed, it sets an error asking the user to choose the files
        // again.
        bool IsCurrentDraft()
        {
            if (_disposed)
            {
                return false;
            }
            if (version == deliveryDraftVersion && CanEditDeliveryDraft)
            {
                return true;
            }
            DetailStatusText = "交付草稿已变更，请重新选择要添加的文件。";
            DetailStatusIsError = true;
            DetailStatusIsSuccess = false;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the downloadable file list from artifacts that have a URI. SelectedFile is cleared
    /// first so a choice from the previous submission stops counting as current during the rebuild.
    /// </summary>
    private void RefreshReviewedFiles()
    {
        SelectedFile = null;
        ReviewedFiles.Clear();
        foreach (var artifact in SelectedSubmission?.Value.Artifacts ?? [])
        {
            if (!string.IsNullOrWhiteSpace(artifact.Uri))
            {
                ReviewedFiles.Add(CreateArtifactChoice(artifact));
            }
        }
        SelectedFile = ReviewedFiles.FirstOrDefault();
    }

    /// <summary>
    /// Classifies an artifact link. A path starting with a single "/" is resolved against the
    /// client's base URL; anything else must parse as an absolute URI. Links that are not http or
    /// https, carry user info or are not well formed become a choice with neither a download nor a
    /// browser link.
    /// </summary>
    private ArtifactChoice CreateArtifactChoice(DeliveryArtifactResponse file)
    {
        var baseUri = new Uri(_client.BaseUrl);
        var value = file.Uri;
        var candidate = value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal)
            ? Uri.TryCreate(baseUri, value, out var relative) ? relative : null
            : Uri.TryCreate(value, UriKind.Absolute, out var absolute) ? absolute : null;
        if (candidate is null || candidate.Scheme is not ("http" or "https") ||
            candidate.UserInfo.Length != 0 || !candidate.IsWellFormedOriginalString())
        {
            return new(file, false, null);
        }
        // A link is a managed download only on the same scheme and authority as the base URL and
        // when the rest of the path after this task's artifacts prefix is one GUID in "N" form (32
        // hex digits), so a longer path does not match.
        var managed = $"/api/milanor/desktop/tasks/{TaskId:D}/artifacts/";
        var candidatePath = candidate.AbsolutePath;
        if (candidate.Scheme == baseUri.Scheme && candidate.Authority == baseUri.Authority &&
            candidatePath.StartsWith(managed, StringComparison.Ordinal) &&
            Guid.TryParseExact(candidatePath[managed.Length..], "N", out _))
        {
            return new(file, true, null);
        }
        // Other links open in the browser unless they were server-relative or their unescaped path
        // contains the desktop tasks API prefix in any letter case; such look-alike paths get no
        // link at all.
        var marksManaged = value.StartsWith('/') ||
            Uri.UnescapeDataString(candidatePath).Contains("/api/milanor/desktop/tasks/",
                StringComparison.OrdinalIgnoreCase);
        return new(file, false, marksManaged ? null : candidate);
    }

    /// <summary>
    /// A file choice counts as current only if it is still selected and still in the rebuilt list,
    /// so actions started for an earlier submission's file are ignored.
    /// </summary>
    private bool IsCurrentReviewedFile(ArtifactChoice file) =>
        !_disposed && ReferenceEquals(SelectedFile, file) &&
        ReviewedFiles.Any(item => ReferenceEquals(item, file));

    internal void OpenReviewedLink(ArtifactChoice file, Action<Uri> launchBrowser)
    {
        if (!IsCurrentReviewedFile(file))
        {
            return;
        }
        // Throws when the choice has no browser link, for example a managed file or a link
        // rejected by CreateArtifactChoice.
        var link = file.ExternalLink ?? throw new InvalidOperationException("材料尚未提供有效的 HTTP(S) 外部链接。");
        launchBrowser(link);
    }

    /// <summary>
    /// Downloads a managed file and writes it to the chosen path. When the metadata holds a sha256
    /// value, the downloaded bytes must hash to it (hex compared case-insensitively) or it throws;
    /// without that value no hash check is made.
    /// </summary>
    internal async Task SaveReviewedFileAsync(ArtifactChoice choice, string destination)
    {
        if (!IsCurrentReviewedFile(choice))
        {
            return;
        }
        if (!choice.IsManagedFile)
        {
            throw new InvalidOperationException("请在浏览器中打开外部交付材料。");
        }
        var file = choice.Value;
        var bytes = await _client.DownloadDeliveryArtifactAsync(file.Uri, _cancellation.Token);
        using var metadata = JsonDocument.Parse(string.IsNullOrWhiteSpace(file.MetadataJson) ? "{}" : file.MetadataJson);
        if (metadata.RootElement.TryGetProperty("sha256", out var expectedHash) &&
            !string.Equals(expectedHash.GetString(), Convert.ToHexStringLower(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("交付材料校验失败，请重新读取任务。");
        }
        // The file is only written if the same choice is still selected after the download.
        if (!IsCurrentReviewedFile(choice))
        {
            return;
        }
        await File.WriteAllBytesAsync(destination, bytes, _cancellation.Token);
        if (!_disposed)
        {
            DetailStatusText = "交付材料已保存，可继续审阅。";
        }
    }

    /// <summary>
    /// Lets the view report file dialog or file errors as the detail status; it returns a completed
    /// task after disposal as well.
    /// </summary>
    public Task ShowFileErrorAsync(string message)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }
        DetailStatusText = message;
        DetailStatusIsError = true;
        DetailStatusIsSuccess = false;
        return Task.CompletedTask;
    }

    internal void ClearDetailStatus()
    {
        DetailStatusText = string.Empty;
        DetailStatusIsError = false;
        DetailStatusIsSuccess = false;
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Number, so "1.5" gives 1.5 and "1,000"
    /// gives 1000, while "0", "-2" or "abc" throw with a message asking for a positive number.
    /// </summary>
    internal decimal ReadDeliveryUnits()
    {
        if (!decimal.TryParse(DeliveryQuantity, NumberStyles.Number, CultureInfo.InvariantCulture, out var units) || units <= 0)
        {
            throw new InvalidOperationException("交付数量应为正数。");
        }
        return units;
    }

    /// <summary>
    /// Runs the submission for the current draft version. Any failure is swallowed if the view was
    /// disposed or the draft changed meanwhile, so a stale error does not overwrite the new draft's
    /// status; other failures propagate to ExecutionFailed.
    /// </summary>
    private async Task SubmitSelectedAsync()
    {
        var version = deliveryDraftVersion;
        try
        {
            await SubmitDeliveryDraftAsync(version);
        }
        catch (Exception) when (_disposed || version != deliveryDraftVersion)
        {
            return;
        }
    }

    /// <summary>
    /// Submits the draft. A stored pending delegated submission takes priority and is resent
    /// unchanged; otherwise the description and quantity are validated and a fresh request is
    /// built.
    /// </summary>
    private async Task SubmitDeliveryDraftAsync(long version)
    {
        if (_pendingDelegatedSubmission is { } pending)
        {
            await CompleteDelegatedSubmissionAsync(pending, version, DeliveryContent, _cancellation.Token);
            return;
        }
        if (string.IsNullOrWhiteSpace(DeliveryContent))
        {
            throw new InvalidOperationException("请填写交付说明。");
        }
        var units = ReadDeliveryUnits();
        var assignmentId = SelectedWork!.Value.Id;
        var content = DeliveryContent;
        // The artifact list and description are snapshotted, so edits made during the upload do
        // not change what is sent.
        var artifacts = PendingArtifacts.ToList();
        var draft = _delegatedDraft;
        var ct = _cancellation.Token;
        if (draft is not null)
        {
            artifacts.Add(await UploadDelegatedDraftAsync(draft, ct));
        }
        // With a delegated draft, the draft's recorded task revision is sent as the expected
        // revision; a plain draft sends null.
        var request = new SubmitDeliveryRequest(_actorId, assignmentId, content, artifacts, units, draft?.Receipt.TaskRevision);
        // The key is derived from the serialized request, so resending an identical request reuses
        // its key while any change in content, files or quantity gets a new one.
        var key = Key("submission:" + JsonSerializer.Serialize(request));
        if (draft is not null)
        {
            // The delegated request and its key are stored locally before being sent, so if the
            // send fails or the view closes, the same request can be retried from the pending
            // record.
            var submission = new PendingDelegatedSubmission(key, request);
            await _claimantDelegation!.SaveSubmissionAsync(TaskId, submission, ct);
            UpdatePendingDelegatedSubmission(assignmentId, submission);
            if (_disposed || version != deliveryDraftVersion)
            {
                return;
            }
            await CompleteDelegatedSubmissionAsync(submission, version, content, ct);
            return;
        }
        await _client.InvokeBusinessAsync(HttpMethod.Post, $"api/milanor/desktop/tasks/{TaskId:D}/submission", request, key, ct);
        await ApplySubmittedDeliveryAsync(version, content);
    }

    /// <summary>
    /// Sends a stored delegated submission. A response for another task throws and keeps the
    /// pending record for checking.
    /// </summary>
    private async Task CompleteDelegatedSubmissionAsync(PendingDelegatedSubmission submission, long version,
        string content, CancellationToken ct)
    {
        try
        {
            var response = await _client.SubmitDelegatedDeliveryAsync(TaskId, submission.Request, submission.Key, ct);
            if (response.Id != TaskId)
            {
                throw new InvalidDataException("共工返回了其他任务，原交付仍待核对。");
            }
        }
        catch (MilanorApiException exception) when (exception.Code is "concurrency_conflict" or "validation_failed")
        {
            await ClearPendingDelegatedSubmissionAsync(submission);
            throw;
        }
        // The operation id is remembered so HasSubmittedDelegation is true even before the reload
        // shows the submitted artifact.
        if (SelectedWork?.Value.Id == submission.Request.AssignmentId && _delegatedDraft is { } draft)
        {
            _submittedDelegationOperation = draft.Receipt.OperationId;
        }
        await ClearPendingDelegatedSubmissionAsync(submission);
        // If the draft changed during the send but the same assignment is still selected, the task
        // is just reloaded, because ApplySubmittedDeliveryAsync would return early on the version
        // mismatch.
        if (!_disposed && version != deliveryDraftVersion && SelectedWork?.Value.Id == submission.Request.AssignmentId)
        {
            await LoadAsync();
            return;
        }
        await ApplySubmittedDeliveryAsync(version, content);
    }

    /// <summary>
    /// Removes the stored record, then clears in-memory state only if the same key is still
    /// pending.
    /// </summary>
    private async Task ClearPendingDelegatedSubmissionAsync(PendingDelegatedSubmission submission)
    {
        await _claimantDelegation!.ClearSubmissionAsync(TaskId, submission);
        UpdatePendingDelegatedSubmission(submission.Request.AssignmentId, null, submission.Key);
    }

    /// <summary>
    /// Resets the draft after a successful submission unless the draft changed or the view was
    /// disposed meanwhile. Bumping the version stops any upload still running for the submitted
    /// draft.
    /// </summary>
    private async Task ApplySubmittedDeliveryAsync(long version, string content)
    {
        if (_disposed || version != deliveryDraftVersion)
        {
            return;
        }
        deliveryDraftVersion++;
        PendingArtifacts.Clear();
        if (_delegatedDraft is not null)
        {
            DelegationNotice = "";
        }
        _delegatedDraft = null;
        ReviewedDelegatedDraft = false;
        // The description is cleared only if it still equals what was submitted, so text typed
        // during the submission is kept.
        if (DeliveryContent == content)
        {
            DeliveryContent = string.Empty;
        }
        OnPropertyChanged(nameof(PendingArtifactsSummary));
        NotifyDelegation();
        await LoadAsync();
        if (_disposed)
        {
            return;
        }
        DetailStatusText = "交付已提交，请等待需求方审阅。";
        DetailStatusIsError = false;
        DetailStatusIsSuccess = true;
    }

    /// <summary>
    /// Accept or request rework for the chosen submission number at the displayed revision; the
    /// rework reason is trimmed, and without a review tick nothing is sent.
    /// </summary>
    private Task ReviewAsync(bool rework) => !Reviewed || SelectedSubmission is null || SelectedWork is null || _task is null
        ? Task.CompletedTask
        : rework
            ? CommandAsync("rework", new RequestReworkRequest(_actorId, SelectedWork.Value.Id, SelectedSubmission.Value.Number, ReworkReason.Trim(), _task.Revision, null))
            : CommandAsync("acceptance", new AcceptTaskRequest(_actorId, SelectedWork.Value.Id, SelectedSubmission.Value.Number, _task.Revision));

    /// <summary>
    /// Runs a generic task command and reloads. The key identity is the command name plus the
    /// serialized request, so repeating the same payload, including the same revision, reuses its
    /// key.
    /// </summary>
    private Task CommandAsync(string name, object request) => RunActionAsync(async () =>
    {
        var task = await _client.ExecuteTaskCommandAsync(TaskId, name, request, Key(name + ":" + JsonSerializer.Serialize(request)), _cancellation.Token);
        if (!_disposed)
        {
            Reviewed = false;
        }
        return task;
    }, "操作已完成。");

    /// <summary>
    /// Returns the trimmed shared reason or throws an InvalidOperationException with a message
    /// asking for one.
    /// </summary>
    private string RequireReason() => string.IsNullOrWhiteSpace(ReasonInput)
        ? throw new InvalidOperationException("请填写操作原因或返工要求。")
        : ReasonInput.Trim();

    /// <summary>
    /// Creates the key on first use as "desktop:" plus a 32-hex-digit GUID and returns the same key
    /// for that identity afterwards.
    /// </summary>
    private string Key(string identity)
    {
        if (!operationKeys.TryGetValue(identity, out var result))
        {
            operationKeys[identity] = result = "desktop:" + Guid.NewGuid().ToString("N");
        }
        return result;
    }

    /// <summary>
    /// Turns requirement or specification JSON into lines for display. For example
    /// {"modality":"online","budget":100} gives the modality label with the online wording and the
    /// budget label with 100. An array uses each element's label or its raw text; null, blank or
    /// other root kinds give the unspecified text, and malformed JSON points to the task
    /// description.
    /// </summary>
    private string FormatValues(string? json, bool omitAcceptanceCriteria = false)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "未另行指定。";
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return string.Join(Environment.NewLine, document.RootElement.EnumerateObject()
                    .Where(item => !omitAcceptanceCriteria || item.Name != "acceptance_criteria")
                    .Select(item =>
                        (fieldLabels.TryGetValue(item.Name, out var label) ? label : "补充要求") + "：" + FormatFieldValue(item.Name, item.Value.ToString())));
            }
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                return string.Join(Environment.NewLine, document.RootElement.EnumerateArray().Select(item =>
                    item.ValueKind == JsonValueKind.Object && item.TryGetProperty("label", out var label) ? label.ToString() : item.ToString()));
            }
        }
        catch (JsonException)
        {
            return "请查看当前任务说明。";
        }
        return "未另行指定。";
    }

    /// <summary>
    /// Translates known modality codes and reformats a time_window of two round-trip ("O")
    /// timestamps joined by " 至 "; any other value, or a window that does not parse, is returned
    /// unchanged.
    /// </summary>
    private static string FormatFieldValue(string name, string value)
    {
        if (name == "modality")
        {
            return value switch
            {
                "online" => "线上执行",
                "offline" => "线下执行",
                "hybrid" => "线上与线下结合",
                _ => value,
            };
        }
        if (name == "time_window")
        {
            var parts = value.Split(" 至 ", StringSplitOptions.None);
            if (parts.Length == 2 &&
                DateTimeOffset.TryParseExact(parts[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) &&
                DateTimeOffset.TryParseExact(parts[1], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            {
                return Display.Date(start) + " 至 " + Display.Date(end);
            }
        }
        return value;
    }
    /// <summary>
    /// Fixed at construction; LoadAsync rejects any response whose id differs, so TaskIdText shows
    /// the same id either way.
    /// </summary>
    public Guid TaskId { get; }
    public string ActorLabel => "已登录：" + Display.Actor(_actorId);
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }
    public string LoadError
    {
        get => _loadError;
        private set
        {
            if (SetProperty(ref _loadError, value))
            {
                OnPropertyChanged(nameof(HasLoadError));
                OnPropertyChanged(nameof(HasTask));
            }
        }
    }
    public bool HasLoadError => !string.IsNullOrWhiteSpace(LoadError);
    public bool HasTask => _task is not null;
    public string StatusPillText => _task is null ? string.Empty : Display.Status(_task.Status);
    public string Title => _task?.Title ?? string.Empty;
    public string Description => _task?.Description ?? string.Empty;
    /// <summary>
    /// A missing or non-positive reward matches "is not &gt; 0" and shows the negotiable text
    /// instead of an amount.
    /// </summary>
    public string RewardText => _task is null ? string.Empty
        : _task.RewardAmount is not > 0 ? "按任务说明协商"
        : Display.Money(_task.RewardAmount, _task.RewardCurrency) + " · " + Display.RewardStatus(_task.RewardStatus);
    public string StatusText => _task is null ? string.Empty : Display.Status(_task.Status);
    public string RequesterText => _task is null ? string.Empty : Display.Actor(_task.RequesterId);
    /// <summary>
    /// Lists each supplier once across assignments in the five active states; with no task or none
    /// of them it shows the waiting-for-claim text.
    /// </summary>
    public string SupplierText => _task is null
        ? "待接取"
        : _task.Assignments
            .Where(assignment => assignment.Status is "Claimed" or "EngagementConfirmed"
                or "Submitted" or "PreChecked" or "Accepted")
            .Select(assignment => Display.Actor(assignment.SupplierId))
            .Distinct()
            .ToArray() is { Length: > 0 } suppliers
            ? string.Join("、", suppliers)
            : "待接取";
    public string TaskIdText => _task?.Id.ToString() ?? TaskId.ToString();
    public string PublishedText => _task is null ? string.Empty : Display.Date(_task.PublishedAt);
    /// <summary>
    /// Claiming needs VersionConfirmed or InProgress, an open slot unless slots are not tracked or
    /// the task is a contest, an actor other than the requester, and no existing assignment of this
    /// actor in any state.
    /// </summary>
    public bool CanClaim => _task is not null && _task.Status is "VersionConfirmed" or "InProgress" &&
        (!_task.OpenSlots.HasValue || _task.OpenSlots.Value > 0 || IsContest) &&
        !string.Equals(_task.RequesterId, _actorId, StringComparison.Ordinal) &&
        !_task.Assignments.Any(assignment => string.Equals(assignment.SupplierId, _actorId, StringComparison.Ordinal));
    public bool IsContest => string.Equals(_task?.ClaimPolicy?.Mode, "Contest", StringComparison.OrdinalIgnoreCase);
    public bool IsApply => string.Equals(_task?.ClaimPolicy?.Mode, "Apply", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Chooses the button text from the claim mode without regard to case; unknown or missing modes
    /// use the plain claim text.
    /// </summary>
    public string ClaimActionText => _task?.ClaimPolicy?.Mode?.ToLowerInvariant() switch
    {
        "apply" => "报名申请",
        "contest" => "参与比稿",
        _ => "接取任务",
    };
    public string SlotText => EngagementDisplay.Slot(_task);
    public string RewardModeText => EngagementDisplay.RewardMode(_task?.RewardPolicy);
    public bool HasDispute
    {
        get => _hasDispute;
        private set => SetProperty(ref _hasDispute, value);
    }
    public string DisputeReasonText
    {
        get => _disputeReasonText;
        private set => SetProperty(ref _disputeReasonText, value);
    }
    public string DisputeStatement
    {
        get => _disputeStatement;
        set
        {
            if (SetProperty(ref _disputeStatement, value))
            {
                OnPropertyChanged(nameof(CanRespondDispute));
                RespondDisputeCommand.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Responding needs a chosen dispute, non-blank text and either the requester or the supplier
    /// of the disputed assignment.
    /// </summary>
    public bool CanRespondDispute =>
        SelectedDispute is not null &&
        !string.IsNullOrWhiteSpace(DisputeStatement) &&
        _task is not null &&
        (_task.RequesterId == _actorId ||
         _task.Assignments.Any(item => item.Id == SelectedDispute.AssignmentId &&
             item.SupplierId == _actorId));
    public AsyncRelayCommand RespondDisputeCommand { get; }
    public bool HasAssignments
    {
        get => _hasAssignments;
        private set => SetProperty(ref _hasAssignments, value);
    }
    /// <summary>
    /// Set from Events.CollectionChanged and in Apply, with the notification raised by hand.
    /// </summary>
    public bool HasEvents { get; private set; }
    public string DetailStatusText
    {
        get => _detailStatusText;
        private set => SetProperty(ref _detailStatusText, value);
    }
    public bool DetailStatusIsError
    {
        get => _detailStatusIsError;
        private set => SetProperty(ref _detailStatusIsError, value);
    }
    public bool DetailStatusIsSuccess
    {
        get => _detailStatusIsSuccess;
        private set => SetProperty(ref _detailStatusIsSuccess, value);
    }
    public AsyncRelayCommand ClaimCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand RetryCommand { get; }

    public TaskDetailViewModel(MilanorApiClient client, string actorId, Guid taskId,
        IMilanorNavigator navigator)
        : this(client, actorId, taskId, navigator, null)
    {
    }

    /// <summary>
    /// The session is optional; without it every delegation command stays disabled because
    /// CanDelegateSelected requires a session.
    /// </summary>
    internal TaskDetailViewModel(MilanorApiClient client, string actorId, Guid taskId,
        IMilanorNavigator navigator, ClaimantDelegationSession? claimantDelegation)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _actorId = actorId ?? throw new ArgumentNullException(nameof(actorId));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        TaskId = taskId;
        _claimantDelegation = claimantDelegation;
        // Delegation commands are created first because the SubmitSelectedCommand handler wired in
        // InitializeBusinessActions raises RemoveDelegatedDraftCommand, and NotifyDelegation uses
        // them without null checks.
        InitializeDelegationCommands();
        InitializeBusinessActions();
        ClaimCommand = new(ClaimAsync, () => CanClaim);
        RespondDisputeCommand = new(
            RespondDisputeAsync,
            () => CanRespondDispute);
        BackCommand = new(_navigator.OpenTaskCenter);
        RetryCommand = new(LoadAsync);
        Events.CollectionChanged += (_, _) =>
        {
            HasEvents = Events.Count > 0;
            OnPropertyChanged(nameof(HasEvents));
        };
    }

    /// <summary>
    /// Fetches and applies the task. A forbidden response falls back to the candidate view of the
    /// task. Each await is followed by a generation check, so only the most recent call applies
    /// results or errors.
    /// </summary>
    public async Task LoadAsync()
    {
        if (_disposed)
        {
            return;
        }
        var generation = ++_loadGeneration;
        var cancellationToken = _cancellation.Token;
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            TaskResponse task;
            try
            {
                task = await _client.GetTaskAsync(TaskId, cancellationToken);
            }
            catch (MilanorApiException exception) when (exception.IsForbidden)
            {
                if (!IsCurrentLoad(generation))
                {
                    return;
                }
                task = await _client.GetCandidateTaskAsync(TaskId, cancellationToken);
            }
            if (!IsCurrentLoad(generation))
            {
                return;
            }
            // A response for a different task is shown as a load error rather than applied.
            if (task.Id != TaskId)
            {
                LoadError = "共工服务返回了其他任务，请重试。";
                return;
            }
            await LoadFieldLabelsAsync(task, generation, cancellationToken);
            if (!IsCurrentLoad(generation))
            {
                return;
            }
            Apply(task);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException or OperationCanceledException or JsonException)
        {
            if (!IsCurrentLoad(generation))
            {
                return;
            }
            // An unauthorized response leads to the session-expired navigation instead of an error
            // message.
            if (exception is MilanorApiException api && api.IsUnauthorized)
            {
                _navigator.SessionExpired();
            }
            else
            {
                LoadError = "无法加载任务详情：" + exception.Message;
            }
        }
        finally
        {
            // Only the latest load clears the loading flag, so an older load finishing does not
            // hide a newer one's progress.
            if (IsCurrentLoad(generation))
            {
                IsLoading = false;
            }
        }
    }

    private bool IsCurrentLoad(long generation) => !_disposed && generation == _loadGeneration;

    /// <summary>
    /// Stores the loaded task and refreshes everything derived from it. _task is set before
    /// ApplyBusinessActions because the selection refresh and the flags it raises read it.
    /// </summary>
    private void Apply(TaskResponse task)
    {
        // When the revision changes, delegation confirmation and the review tick are reset, so a
        // confirmation given for older content does not carry over.
        if (_task?.Revision != task.Revision)
        {
            DelegationConfirmed = false;
            Reviewed = false;
        }
        _task = task;
        ApplyBusinessActions(task);
        Events.Clear();
        // Events are shown newest first; the first item is marked latest and every item except the
        // last has an older event below it.
        var events = task.Events.OrderBy(item => item.OccurredAt).Reverse().ToArray();
        for (var index = 0; index < events.Length; index++)
        {
            Events.Add(new TimelineItemViewModel(events[index])
            {
                IsLatest = index == 0,
                HasOlderEvent = index < events.Length - 1
            });
        }
        HasEvents = Events.Count > 0;
        Assignments.Clear();
        foreach (var assignment in task.Assignments.OrderBy(item => item.CreatedAt))
        {
            // Each row is given the action delegates, so assignment-level approve, reject,
            // release, pick, stage release and settle all run through RunActionAsync here.
            Assignments.Add(new AssignmentRowViewModel(task, assignment, _actorId, ApproveAsync,
                RejectAsync, ReleaseAsync, PickAsync, ReleaseStageAsync, SettleAsync));
        }
        HasAssignments = Assignments.Count > 0;
        HasDispute = OpenDisputes.Count > 0;
        OnPropertyChanged(nameof(HasTask));
        OnPropertyChanged(nameof(StatusPillText));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(RewardText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(RequesterText));
        OnPropertyChanged(nameof(SupplierText));
        OnPropertyChanged(nameof(TaskIdText));
        OnPropertyChanged(nameof(PublishedText));
        OnPropertyChanged(nameof(CanClaim));
        OnPropertyChanged(nameof(ClaimActionText));
        OnPropertyChanged(nameof(SlotText));
        OnPropertyChanged(nameof(RewardModeText));
        OnPropertyChanged(nameof(HasAssignments));
        OnPropertyChanged(nameof(IsContest));
        ClaimCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Requests an assignment and reloads. IsApply is read before the request because the reload
    /// can change the task's claim mode.
    /// </summary>
    private async Task ClaimAsync()
    {
        if (!CanClaim)
        {
            return;
        }

        DetailStatusText = string.Empty;
        try
        {
            var appliedForWork = IsApply;
            // The key identity is fixed per task, so every claim attempt from this view model
            // reuses one operation key.
            await _client.RequestAssignmentAsync(TaskId, _actorId, null, null, Key("claim:" + TaskId), _cancellation.Token);
            if (_disposed)
            {
                return;
            }
            DetailStatusText = appliedForWork ? "报名已提交，等待需求方挑选。" : "接取成功，任务已加入我的任务。";
            DetailStatusIsError = false;
            DetailStatusIsSuccess = true;
            await LoadAsync();
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException or OperationCanceledException)
        {
            if (_disposed)
            {
                return;
            }
            if (exception is MilanorApiException api && api.IsUnauthorized)
            {
                _navigator.SessionExpired();
                return;
            }

            DetailStatusText = exception.Message;
            DetailStatusIsError = true;
            DetailStatusIsSuccess = false;
        }
    }

    /// <summary>
    /// Approve, pick and settle keys depend only on the assignment, so repeating the action for it
    /// reuses the key.
    /// </summary>
    private Task ApproveAsync(Guid assignmentId) => RunActionAsync(() =>
        _client.ApproveAssignmentAsync(TaskId, assignmentId, _actorId,
            Key("approve:" + assignmentId), _cancellation.Token),
        "已通过该申请。");

    /// <summary>
    /// Reject and release include the reason text in the key, so a changed reason is sent under a
    /// new key; RequireReason runs inside the action, so a blank reason is reported through
    /// RunActionAsync.
    /// </summary>
    private Task RejectAsync(Guid assignmentId) => RunActionAsync(() =>
        _client.RejectAssignmentAsync(TaskId, assignmentId, _actorId, RequireReason(),
            Key("reject:" + assignmentId + ":" + ReasonInput), _cancellation.Token),
        "已拒绝该申请。");

    private Task ReleaseAsync(Guid assignmentId) => RunActionAsync(() =>
        _client.ReleaseAssignmentAsync(TaskId, assignmentId, _actorId, RequireReason(),
            Key("release:" + assignmentId + ":" + ReasonInput), _cancellation.Token),
        "已退回，名额已释放。");

    private Task PickAsync(Guid assignmentId) => RunActionAsync(() =>
        _client.PickWinnerAsync(TaskId, assignmentId, _actorId,
            Key("pick:" + assignmentId), _cancellation.Token),
        "已定标，其余参与自动落选。");

    /// <summary>
    /// The key includes the stage, so releasing different stages of one assignment uses different
    /// keys.
    /// </summary>
    private Task ReleaseStageAsync(Guid assignmentId, string stageKey) => RunActionAsync(() =>
        _client.ReleaseRewardStageAsync(TaskId, assignmentId, stageKey, _actorId,
            Key("stage:" + assignmentId + ":" + stageKey), _cancellation.Token),
        "该阶段已放款。");

    /// <summary>
    /// Sends the trimmed statement for the selected dispute. The key includes the dispute and
    /// statement, so resending the same text reuses its key.
    /// </summary>
    private async Task RespondDisputeAsync()
    {
        if (!CanRespondDispute || SelectedDispute is not { } dispute)
        {
            return;
        }
        var draft = DisputeStatement;
        var statement = draft.Trim();
        // The draft is cleared only after success and only if the same dispute is still selected
        // and the text was not edited meanwhile.
        if (await RunActionAsync(() => _client.ExecuteTaskCommandAsync(
            TaskId, "dispute/respond",
                new RespondToDisputeRequest(
                    _actorId,
                    statement,
                    dispute.Id),
                Key("dispute-response:" + dispute.Id + ":" + statement), _cancellation.Token),
            "说明已提交，等待运营裁决。") &&
            SelectedDispute?.Id == dispute.Id &&
            DisputeStatement == draft)
        {
            DisputeStatement = string.Empty;
        }
    }

    private Task SettleAsync(Guid assignmentId) => RunActionAsync(() =>
        _client.SettleRewardAsync(TaskId, assignmentId, _actorId,
            Key("settle:" + assignmentId), _cancellation.Token),
        "奖励已完成结算。");

    /// <summary>
    /// Runs a server action, reloads the task and shows the success message, returning true. It
    /// returns false after disposal or on a handled failure.
    /// </summary>
    private async Task<bool> RunActionAsync(Func<Task<TaskResponse>> action, string successMessage)
    {
        if (_disposed)
        {
            return false;
        }
        DetailStatusText = string.Empty;
        try
        {
            await action();
            if (_disposed)
            {
                return false;
            }
            // Load failures are reported through LoadError, so the success message is still shown
            // when the action succeeded but the reload did not.
            await LoadAsync();
            if (_disposed)
            {
                return false;
            }
            DetailStatusText = successMessage;
            DetailStatusIsError = false;
            DetailStatusIsSuccess = true;
            return true;
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return false;
        }
        catch (Exception exception) when (exception is MilanorApiException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            if (_disposed)
            {
                return false;
            }
            if (exception is MilanorApiException api && api.IsUnauthorized)
            {
                _navigator.SessionExpired();
                return false;
            }

            DetailStatusText = exception.Message;
            DetailStatusIsError = true;
            DetailStatusIsSuccess = false;
            return false;
        }
    }

    /// <summary>
    /// Idempotent. The flag is set before cancelling, so handlers woken by the cancellation see
    /// _disposed and stay silent.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        DisposeDelegation();
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    private bool uploadingDeliveryFile;
    /// <summary>
    /// Bumped when another assignment is selected or a submission is applied; uploads and
    /// submissions capture it and stop when it has changed.
    /// </summary>
    private long deliveryDraftVersion;
    private readonly ClaimantDelegationSession? _claimantDelegation;
    private ClaimantDelegationReceipt? _delegationReceipt;
    private PendingDelegatedSubmission? _pendingDelegatedSubmission;
    private DelegationRun? _delegationRun;
    private DelegatedDraft? _delegatedDraft;
    private CancellationTokenSource? _delegationObservation;
    private CancellationTokenSource? _localPairing;
    private string _delegationPairing = "";
    private string _delegationNotice = "";
    private MilanorBraneRenDelegationClient? _delegationExpiryObserved;
    /// <summary>
    /// Incremented on each assignment change; delegation work compares its captured value through
    /// IsCurrentSelection and discards results for an earlier selection.
    /// </summary>
    private int _delegationSelection;
    private bool _reviewedDelegatedDraft;
    private bool _delegationBusy;
    private bool _delegationStarting;
    private bool _delegationLoaded;
    private bool _submissionLoaded;
    /// <summary>
    /// Bumped on each selection change and on each applied pending-record update, so a slower
    /// earlier read of the local record cannot overwrite a newer value.
    /// </summary>
    private int _submissionReadGeneration;
    private bool _delegationConfirmed;
    private bool _delegationRunUnavailable;
    private bool _oldDelegationReviewed;
    private bool _delegationSetupExpanded;
    /// <summary>
    /// Operation id of a delegated run submitted in this session, used before the reloaded task
    /// shows the submitted artifact.
    /// </summary>
    private string? _submittedDelegationOperation;
    /// <summary>
    /// A downloaded delegation result kept in memory; Uploaded caches the server artifact after the
    /// first upload, so a retried submission does not upload it again.
    /// </summary>
    private sealed record DelegatedDraft(ClaimantDelegationReceipt Receipt, DelegationArtifact Artifact, byte[] Bytes)
    {
        public DeliveryArtifactRequest? Uploaded { get; set; }
    }

    public AsyncRelayCommand PairDelegationCommand { get; private set; } = null!;
    public AsyncRelayCommand PairLocalDelegationCommand { get; private set; } = null!;
    public RelayCommand CancelLocalPairingCommand { get; private set; } = null!;
    public bool SupportsLocalDelegation => OperatingSystem.IsWindows();
    public AsyncRelayCommand DisconnectDelegationCommand { get; private set; } = null!;
    public AsyncRelayCommand StartDelegationCommand { get; private set; } = null!;
    public AsyncRelayCommand RefreshDelegationCommand { get; private set; } = null!;
    public AsyncRelayCommand ApproveDelegationPlanCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelDelegationCommand { get; private set; } = null!;
    public AsyncRelayCommand ImportDelegationCommand { get; private set; } = null!;
    public AsyncRelayCommand AcknowledgeOldDelegationCommand { get; private set; } = null!;
    public RelayCommand RemoveDelegatedDraftCommand { get; private set; } = null!;
    /// <summary>
    /// Returns the session's connection only while it is reachable and its expiry is still ahead of
    /// UTC now; otherwise null, which counts as needing pairing.
    /// </summary>
    private MilanorBraneRenDelegationClient? DelegationConnection
    {
        get
        {
            var connection = _claimantDelegation?.Connection;
            return connection is { IsReachable: true } && connection.ExpiresAt > DateTimeOffset.UtcNow
                ? connection : null;
        }
    }

    /// <summary>
    /// The task version whose number equals the selected assignment's TaskVersionNumber, or null
    /// when there is no selection or no such version.
    /// </summary>
    private TaskVersionResponse? DelegationTaskVersion
    {
        get
        {
            var task = _task;
            return task?.Versions.FirstOrDefault(version => version.Number == SelectedWork?.Value.TaskVersionNumber);
        }
    }

    /// <summary>
    /// Delegation is available only with a session and a loaded task, and only for an assignment
    /// that passes IsDelegationAssignment.
    /// </summary>
    public bool CanDelegateSelected => _claimantDelegation is not null && _task is { } task &&
        SelectedWork?.Value is { } selectedAssignment && IsDelegationAssignment(task, selectedAssignment);
    public bool HasDelegatedDraft => _delegatedDraft is not null;
    public bool HasPendingDelegatedSubmission => _pendingDelegatedSubmission is not null;
    internal DelegationArtifact? DelegatedDraftArtifact => _delegatedDraft?.Artifact;
    public string DelegatedDraftFileLabel => DelegatedDraftArtifact is { } artifact
        ? artifact.Name + "（行之成果，提交时上传）"
        : string.Empty;
    public bool DelegationNeedsPairing => DelegationConnection is null;
    public string DelegationConnectionLabel => !IsLocalPairingPending
        ? DelegationNeedsPairing ? "未连接行之" : "已连接本机行之"
        : "等待行之确认";
    public bool HasDelegationRun => _delegationReceipt is not null;
    public bool HasDelegationExecutionStatus => _delegationStarting || HasDelegationRun;
    public bool HasDelegationFeedback => CanDelegateSelected && HasDelegationExecutionStatus;
    public bool IsLocalPairingPending => _localPairing is not null;
    /// <summary>
    /// Setup shows after the local receipt is read, when no delegated draft or pending submission
    /// exists, and pairing is needed or a run can be prepared.
    /// </summary>
    public bool ShowDelegationSetup => _delegationLoaded && !HasDelegatedDraft && !HasPendingDelegatedSubmission &&
        (DelegationNeedsPairing || CanPrepareDelegation);
    public bool IsDelegationSetupExpanded
    {
        get => _delegationSetupExpanded;
        set => SetProperty(ref _delegationSetupExpanded, value);
    }
    /// <summary>
    /// An open receipt without a run id is a start whose outcome was never recorded; a closed
    /// receipt allows a new round.
    /// </summary>
    public string DelegationSetupLabel => _delegationReceipt is { IsClosed: false, RunId: null }
        ? "核对原委托"
        : _delegationReceipt is { IsClosed: true }
            ? "开始新一轮"
        : HasDelegationRun && DelegationNeedsPairing
            ? "重新连接行之"
            : "打开协作";
    public string DelegationProgressTime => _delegationRun?.UpdatedAt is { } updatedAt
        ? $"最近进展 {updatedAt.ToLocalTime():HH:mm:ss}"
        : "";
    /// <summary>
    /// Shows progress while starting, or while the connection is up and the run is queued or
    /// running.
    /// </summary>
    public bool ShowDelegationActivity => _delegationStarting ||
        (DelegationConnection is not null && DelegationRunStatus is
            "queued" or "running");
    /// <summary>
    /// True when the receipt's run completed and either this session submitted it or the task has a
    /// submission by this actor for that assignment with an artifact whose metadata carries the
    /// receipt's operation id.
    /// </summary>
    private bool HasSubmittedDelegation => _delegationReceipt is { TerminalStatus: "completed" } receipt &&
        (_submittedDelegationOperation == receipt.OperationId ||
         _task?.Submissions.Any(submission =>
             submission.AssignmentId == receipt.AssignmentId &&
             submission.SubmittedBy == _actorId &&
             submission.Artifacts?.Any(artifact =>
                 IsDelegationSubmissionArtifact(artifact, receipt.OperationId)) == true)
         == true);
    public bool ShowDelegationSummary => !HasDelegatedDraft && !HasSubmittedDelegation &&
        !string.IsNullOrWhiteSpace(DelegationSummary);
    public bool ShowRefreshDelegation => HasDelegationRun && !HasSubmittedDelegation &&
        !HasDelegatedDraft;
    public bool ShowDelegationSetupNotice => !IsLocalPairingPending && !HasDelegationExecutionStatus &&
        !string.IsNullOrWhiteSpace(DelegationNotice);
    public string DelegationStartLabel => _delegationReceipt is { IsClosed: false, RunId: null }
        ? "重查原启动请求"
        : _delegationReceipt is { IsClosed: true }
            ? "确认开始新一轮"
        : "确认交给行之";
    public string DelegationTarget => DelegationConnection is { } connection
        ? "行之工作区 · " + connection.WorkspaceLabel
        : SupportsLocalDelegation
            ? "请在本机打开行之并登录。首次连接时，在行之确认工作区。"
            : "在行之「设置 → 共工委托」生成配对信息。";
    public string DelegationPreview
    {
        get
        {
            var version = DelegationTaskVersion;
            // The preview shows the claimed version with its JSON formatted for display, while
            // StartDelegationAsync sends BuildRequirements with the raw JSON; without model
            // requirements an error text is shown instead.
            return version is not { ModelRequirementsJson: not null } ? "无法读取接取版本的委托内容，请刷新任务并确认共工服务已更新。"
                : $"接取版本 {version.Number} · {version.Title}\n{BuildRequirements(version with { ModelRequirementsJson = Display.Json(version.ModelRequirementsJson), DeliverySpecJson = Display.Json(version.DeliverySpecJson) })}";
        }
    }
    /// <summary>
    /// Arms are checked in order, so an active run with no live connection reports the
    /// disconnection before its own status.
    /// </summary>
    public string DelegationState => _delegationStarting ? "正在向行之发起委托"
        : DelegationRunStatus switch
        {
            "queued" or "running" or "awaitingApproval" or "awaiting_approval" when DelegationNeedsPairing => "连接已断开，待核对原委托",
            "queued" => "已排队",
            "running" => "行之执行中",
            "awaitingApproval" or "awaiting_approval" => "等待确认执行计划",
            "completed" when HasSubmittedDelegation => "本轮成果已提交",
            "completed" when HasDelegatedDraft => "本轮成果已导入交付草稿",
            "completed" => "本轮成果已生成",
            "failed" => "行之执行失败",
            "cancelled" => "行之已停止",
            "interrupted" => "行之中断，请核对原执行",
            _ when _delegationReceipt?.ManuallyClosed == true => "旧委托的本机记录已结束",
            _ when _delegationReceipt is { RunId: null } => "正在核对原启动请求",
            _ => "等待查询行之状态",
        };
    /// <summary>
    /// The live run's status when one was fetched, otherwise the terminal status stored in the
    /// receipt.
    /// </summary>
    private string? DelegationRunStatus => _delegationRun?.Status ?? _delegationReceipt?.TerminalStatus;
    /// <summary>
    /// A plan is only offered while the run awaits approval; both spellings of that status are
    /// accepted.
    /// </summary>
    private DelegationPlan? CurrentDelegationPlan => _delegationRun is { Status: "awaitingApproval" or "awaiting_approval", Plan: { } plan }
        ? plan : null;
    public bool HasDelegationPlan => CurrentDelegationPlan is not null;
    public bool ShowStopDelegation => DelegationConnection is not null &&
        _delegationReceipt is { RunId: not null, IsClosed: false } && (_delegationRun is null || IsActiveRun(_delegationRun));
    /// <summary>
    /// Numbers the plan steps from 1, for example steps "a" and "b" give "1. a" and "2. b" on
    /// separate lines.
    /// </summary>
    public string DelegationPlanSteps => CurrentDelegationPlan is { } plan
        ? string.Join("\n", plan.Steps.Select((step, index) => $"{index + 1}. {step}")) : "";
    public string DelegationSummary => _delegationRun?.Summary ?? "";
    public string DelegationNotice
    {
        get => _delegationNotice;
        private set
        {
            if (SetProperty(ref _delegationNotice, value))
            {
                OnPropertyChanged(nameof(ShowDelegationSetupNotice));
            }
        }
    }
    public string DelegationPairing { get => _delegationPairing; set { if (SetProperty(ref _delegationPairing, value)) PairDelegationCommand?.RaiseCanExecuteChanged(); } }
    public bool CanPairDelegation => !_disposed && CanDelegateSelected && !_delegationBusy && DelegationNeedsPairing;

    /// <summary>
    /// Fills the pairing text from the clipboard and runs pairing at once when allowed; empty
    /// clipboard text only shows a hint.
    /// </summary>
    internal void ConnectDelegationWithClipboardText(string? text)
    {
        if (!CanPairDelegation)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            DelegationNotice = "剪贴板里没有配对信息。请先在行之点「生成并复制」。";
            return;
        }

        DelegationPairing = text;
        if (PairDelegationCommand.CanExecute(null))
        {
            PairDelegationCommand.Execute(null);
        }
    }

    internal void ReportDelegationClipboardReadFailure()
    {
        if (CanPairDelegation)
        {
            DelegationNotice = "暂时无法读取剪贴板，请重试或手动粘贴配对信息。";
        }
    }
    public bool DelegationConfirmed
    {
        get => _delegationConfirmed;
        set
        {
            if (SetProperty(ref _delegationConfirmed, value))
            {
                StartDelegationCommand?.RaiseCanExecuteChanged();
            }
        }
    }
    public bool ReviewedDelegatedDraft
    {
        get => _reviewedDelegatedDraft;
        set
        {
            if (SetProperty(ref _reviewedDelegatedDraft, value))
            {
                SubmitSelectedCommand?.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// An old delegation can be closed locally when its receipt is open, was made under an earlier
    /// pairing generation, and either never got a run id or its run was reported not found.
    /// </summary>
    public bool CanAcknowledgeOldDelegation => CanDelegateSelected && DelegationConnection is not null &&
        _delegationReceipt is { IsClosed: false } receipt &&
        receipt.PairingGeneration != _claimantDelegation!.PairingGeneration &&
        (receipt.RunId is null || _delegationRunUnavailable);
    public bool OldDelegationReviewed { get => _oldDelegationReviewed; set { if (SetProperty(ref _oldDelegationReviewed, value)) AcknowledgeOldDelegationCommand?.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// A run can be prepared when no draft is imported and there is no receipt, or an open receipt
    /// without a run from the current pairing that matches the displayed revision and version, or a
    /// closed receipt.
    /// </summary>
    private bool CanPrepareDelegation => _delegatedDraft is null && (_delegationReceipt is null ||
        (_delegationReceipt.RunId is null && _delegationReceipt.PairingGeneration == _claimantDelegation!.PairingGeneration &&
            MatchesDisplayedRevision(_delegationReceipt)) || _delegationReceipt.IsClosed);
    /// <summary>
    /// Starting needs the confirmation tick, both local reads finished, a claimed version with
    /// model requirements, a live connection, no pending submission and a preparable receipt.
    /// </summary>
    private bool CanStartDelegation => CanDelegateSelected && _delegationLoaded && _submissionLoaded && !_delegationBusy && DelegationConfirmed &&
        DelegationTaskVersion is { ModelRequirementsJson: not null } && DelegationConnection is not null &&
        !HasPendingDelegatedSubmission && CanPrepareDelegation;
    private bool CanQueryDelegation => CanDelegateSelected && !_delegationBusy &&
        _delegationReceipt is { RunId: not null, ManuallyClosed: false } && DelegationConnection is not null &&
        !HasSubmittedDelegation;
    /// <summary>
    /// Approval is offered only for the plan of the receipt's own run, under the current pairing,
    /// for the revision and version on screen.
    /// </summary>
    private bool CanApproveDelegationPlan => CanQueryDelegation && HasDelegationPlan &&
        DelegationTaskVersion is { ModelRequirementsJson: not null } &&
        _delegationReceipt is { IsClosed: false } receipt &&
        receipt.RunId == _delegationRun?.RunId &&
        receipt.PairingGeneration == _claimantDelegation!.PairingGeneration &&
        MatchesDisplayedRevision(receipt);
    private bool HasOriginalDelegationConnection => DelegationConnection is not null &&
        _delegationReceipt is { } current &&
        current.PairingGeneration == _claimantDelegation!.PairingGeneration;
    /// <summary>
    /// A completed result that was neither imported nor submitted needs the connection it was
    /// started with, that is the same pairing generation.
    /// </summary>
    public bool DelegationResultNeedsOriginalConnection => DelegationRunStatus == "completed" &&
        _delegatedDraft is null && !HasSubmittedDelegation && !HasOriginalDelegationConnection;
    /// <summary>
    /// Import needs the original connection, a completed run with an artifact whose receipt matches
    /// the displayed revision, and no draft, pending submission or earlier submission of it.
    /// </summary>
    public bool HasImportableDelegationResult => CanDelegateSelected && HasOriginalDelegationConnection &&
        _submissionLoaded && !HasPendingDelegatedSubmission &&
        _delegationReceipt is { RunId: not null, ManuallyClosed: false } receipt &&
        MatchesDisplayedRevision(receipt) &&
        _delegationRun is { Status: "completed", Artifact: not null } &&
        _delegatedDraft is null && !HasSubmittedDelegation;

    /// <summary>
    /// Creates the delegation commands through DelegationCommand, which adds the shared busy flag
    /// and error handling.
    /// </summary>
    private void InitializeDelegationCommands()
    {
        PairDelegationCommand = DelegationCommand(PairDelegationAsync,
            () => CanPairDelegation && !string.IsNullOrWhiteSpace(DelegationPairing));
        PairLocalDelegationCommand = DelegationCommand(PairLocalDelegationAsync,
            () => SupportsLocalDelegation && CanPairDelegation && DelegationTaskVersion is not null);
        CancelLocalPairingCommand = new(() => _localPairing?.Cancel());
        DisconnectDelegationCommand = DelegationCommand(DisconnectDelegationAsync,
            () => !_delegationBusy && DelegationConnection is not null);
        StartDelegationCommand = DelegationCommand(StartDelegationAsync, () => CanStartDelegation, true);
        RefreshDelegationCommand = DelegationCommand(RefreshDelegationAsync, () => CanQueryDelegation);
        ApproveDelegationPlanCommand = DelegationCommand(ApproveDelegationPlanAsync, () => CanApproveDelegationPlan);
        CancelDelegationCommand = DelegationCommand(CancelDelegationAsync,
            () => CanQueryDelegation && (_delegationRun is null || IsActiveRun(_delegationRun)));
        ImportDelegationCommand = DelegationCommand(ImportDelegationAsync,
            () => !_delegationBusy && HasImportableDelegationResult);
        AcknowledgeOldDelegationCommand = DelegationCommand(AcknowledgeOldDelegationAsync,
            () => !_delegationBusy && CanAcknowledgeOldDelegation && OldDelegationReviewed);
        // Drops the imported draft from memory and resets its review tick; disabled while a
        // submission runs or a pending submission exists.
        RemoveDelegatedDraftCommand = new(() =>
        {
            _delegatedDraft = null;
            ReviewedDelegatedDraft = false;
            OnPropertyChanged(nameof(PendingArtifactsSummary));
            NotifyDelegation();
        }, () => !_delegationBusy && !SubmitSelectedCommand.IsRunning &&
            HasDelegatedDraft && !HasPendingDelegatedSubmission);
    }

    /// <summary>
    /// Wraps a delegation action. The selection and connection are captured first; the busy flag
    /// disables the other delegation commands and submit and makes the poll loop skip queries until
    /// the finally block clears it.
    /// </summary>
    private AsyncRelayCommand DelegationCommand(Func<Task> execute, Func<bool> enabled,
        bool startsRun = false) => new(async () =>
        {
            var selection = _delegationSelection;
            var connection = DelegationConnection;
            _delegationBusy = true;
            _delegationStarting = startsRun;
            if (startsRun)
            {
                DelegationNotice = "";
            }
            NotifyDelegation();
            try
            {
                await execute();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // An ended authorization on the same connection disconnects it; the error message
                // is shown only if the selection is unchanged.
                await InvalidateEndedDelegationAsync(connection, exception);
                if (!_disposed && selection == _delegationSelection) DelegationNotice = DelegationError(exception);
            }
            finally
            {
                _delegationBusy = false;
                _delegationStarting = false;
                if (!_disposed) NotifyDelegation();
            }
        }, enabled);

    /// <summary>
    /// Raises every delegation-dependent property and re-evaluates every delegation command and
    /// submit.
    /// </summary>
    private void NotifyDelegation()
    {
        OnPropertyChanged(nameof(CanDelegateSelected));
        OnPropertyChanged(nameof(HasDelegationRun));
        OnPropertyChanged(nameof(HasDelegationExecutionStatus));
        OnPropertyChanged(nameof(HasDelegationFeedback));
        OnPropertyChanged(nameof(ShowDelegationSetup));
        OnPropertyChanged(nameof(DelegationSetupLabel));
        OnPropertyChanged(nameof(DelegationProgressTime));
        OnPropertyChanged(nameof(ShowDelegationActivity));
        OnPropertyChanged(nameof(ShowDelegationSummary));
        OnPropertyChanged(nameof(ShowRefreshDelegation));
        OnPropertyChanged(nameof(IsLocalPairingPending));
        OnPropertyChanged(nameof(ShowDelegationSetupNotice));
        OnPropertyChanged(nameof(HasImportableDelegationResult));
        OnPropertyChanged(nameof(DelegationResultNeedsOriginalConnection));
        OnPropertyChanged(nameof(DelegationStartLabel));
        OnPropertyChanged(nameof(HasDelegatedDraft));
        OnPropertyChanged(nameof(DelegatedDraftFileLabel));
        OnPropertyChanged(nameof(ShowEmptyDeliveryAttachments));
        OnPropertyChanged(nameof(HasPendingDelegatedSubmission));
        OnPropertyChanged(nameof(PendingDelegatedSubmissionPreview));
        OnPropertyChanged(nameof(ShowEditableDeliveryDraft));
        OnPropertyChanged(nameof(CanEditDeliveryDraft));
        OnPropertyChanged(nameof(ShowDeliveryDraft));
        OnPropertyChanged(nameof(SubmitDeliveryLabel));
        OnPropertyChanged(nameof(DelegationTarget));
        OnPropertyChanged(nameof(DelegationNeedsPairing));
        OnPropertyChanged(nameof(DelegationConnectionLabel));
        OnPropertyChanged(nameof(CanPairDelegation));
        OnPropertyChanged(nameof(DelegationPreview));
        OnPropertyChanged(nameof(DelegationState));
        OnPropertyChanged(nameof(DelegationSummary));
        OnPropertyChanged(nameof(HasDelegationPlan));
        OnPropertyChanged(nameof(ShowStopDelegation));
        OnPropertyChanged(nameof(DelegationPlanSteps));
        OnPropertyChanged(nameof(CanAcknowledgeOldDelegation));
        PairDelegationCommand.RaiseCanExecuteChanged();
        PairLocalDelegationCommand.RaiseCanExecuteChanged();
        DisconnectDelegationCommand.RaiseCanExecuteChanged();
        StartDelegationCommand.RaiseCanExecuteChanged();
        RefreshDelegationCommand.RaiseCanExecuteChanged();
        ApproveDelegationPlanCommand.RaiseCanExecuteChanged();
        CancelDelegationCommand.RaiseCanExecuteChanged();
        ImportDelegationCommand.RaiseCanExecuteChanged();
        AcknowledgeOldDelegationCommand.RaiseCanExecuteChanged();
        RemoveDelegatedDraftCommand.RaiseCanExecuteChanged();
        SubmitSelectedCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Resets all delegation and pending-submission state for a newly selected assignment and
    /// cancels observation and local pairing started for the old one.
    /// </summary>
    private void SelectDelegationAssignment()
    {
        StopDelegationObservation();
        _localPairing?.Cancel();
        _delegationSelection++;
        _delegationLoaded = false;
        IsDelegationSetupExpanded = false;
        _submissionLoaded = false;
        _submissionReadGeneration++;
        _delegationStarting = false;
        _delegationReceipt = null;
        _pendingDelegatedSubmission = null;
        _delegationRun = null;
        _delegationRunUnavailable = false;
        OldDelegationReviewed = false;
        _delegatedDraft = null;
        ReviewedDelegatedDraft = false;
        DelegationConfirmed = false;
        DelegationPairing = DelegationNotice = "";
        NotifyDelegation();
        // Local records are read only when a session exists and the actor supplies the selected
        // assignment; both reads run in the background and handle their own errors.
        if (!_disposed && _claimantDelegation is not null && SelectedWork?.Value is { SupplierId: var supplier } assignment && supplier == _actorId)
        {
            _ = LoadDelegationReceiptAsync(assignment.Id, _delegationSelection, _cancellation.Token);
            _ = LoadPendingDelegatedSubmissionAsync(assignment.Id, _submissionReadGeneration, _cancellation.Token);
            ObserveDelegationExpiry();
        }
    }

    /// <summary>
    /// Reads the stored receipt, which may be null, for the assignment. Results for an earlier
    /// selection are dropped; a current one marks delegation as loaded and starts polling if a run
    /// is active.
    /// </summary>
    private async Task LoadDelegationReceiptAsync(Guid assignmentId, int selection, CancellationToken ct)
    {
        try
        {
            var receipt = await _claimantDelegation!.ReadAsync(TaskId, assignmentId, ct);
            if (!IsCurrentSelection(assignmentId, selection)) return;
            _delegationLoaded = true;
            _delegationReceipt = receipt;
            // An open receipt without a run id from an older pairing means its start could not be
            // verified, so a notice asks the user to check it rather than start again.
            if (receipt is { RunId: null, IsClosed: false } && receipt.PairingGeneration != _claimantDelegation!.PairingGeneration)
            {
                DelegationNotice = "原启动请求的结果尚未核实。请先在行之查看原执行，当前记录不会重新发起。";
            }
            NotifyDelegation();
            ObserveDelegation();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsCurrentSelection(assignmentId, selection)) DelegationNotice = DelegationError(exception);
        }
    }

    /// <summary>
    /// Reads a stored pending submission. A failed read leaves the draft locked, because
    /// _submissionLoaded stays false, and shows an error status.
    /// </summary>
    private async Task LoadPendingDelegatedSubmissionAsync(Guid assignmentId, int generation,
        CancellationToken ct)
    {
        try
        {
            var pending = await _claimantDelegation!.ReadSubmissionAsync(TaskId, assignmentId, ct);
            if (_disposed || generation != _submissionReadGeneration) return;
            UpdatePendingDelegatedSubmission(assignmentId, pending);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            if (_disposed || generation != _submissionReadGeneration) return;
            DetailStatusIsError = true;
            DetailStatusText = "暂时无法读取本机待核对的交付。请重新打开任务后核对原交付。";
        }
    }

    /// <summary>
    /// Ignored after disposal, for another assignment, or when clearing a key that is no longer the
    /// pending one, so a newer stored request survives a late clear.
    /// </summary>
    private void UpdatePendingDelegatedSubmission(Guid assignmentId, PendingDelegatedSubmission? pending,
        string? clearedKey = null)
    {
        if (_disposed || SelectedWork?.Value.Id != assignmentId ||
            (clearedKey is not null && _pendingDelegatedSubmission is { } current && current.Key != clearedKey)) return;
        _submissionReadGeneration++;
        _submissionLoaded = true;
        _pendingDelegatedSubmission = pending;
        NotifyDelegation();
    }

    /// <summary>
    /// The pasted text is copied and the field cleared before pairing, so it is empty whether
    /// pairing succeeds or fails.
    /// </summary>
    private async Task PairDelegationAsync()
    {
        var pairing = DelegationPairing;
        DelegationPairing = DelegationNotice = "";
        await _claimantDelegation!.PairAsync(pairing, _cancellation.Token);
        FinishPairing();
    }

    /// <summary>
    /// Pairs with a local instance. The linked source lets Dispose or CancelLocalPairingCommand
    /// stop the wait, and IsLocalPairingPending is true while it is set.
    /// </summary>
    private async Task PairLocalDelegationAsync()
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        var selection = _delegationSelection;
        _localPairing = request;
        DelegationNotice = "";
        NotifyDelegation();
        try
        {
            await _claimantDelegation!.PairLocalAsync(DelegationTaskVersion!.Title, request.Token);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            if (!_disposed && selection == _delegationSelection) DelegationNotice = "已取消连接。";
        }
        finally
        {
            _localPairing = null;
            // FinishPairing runs whenever a connection is available afterwards, even if this
            // attempt threw.
            if (DelegationConnection is not null) FinishPairing();
        }
    }

    /// <summary>
    /// A new connection clears the confirmation and review flags, so the user confirms again for
    /// the new workspace; polling and expiry watching restart.
    /// </summary>
    private void FinishPairing()
    {
        if (_disposed) return;
        DelegationConfirmed = false;
        _delegationRunUnavailable = false;
        OldDelegationReviewed = false;
        DelegationNotice = _delegationReceipt is { RunId: null, IsClosed: false } receipt &&
            receipt.PairingGeneration != _claimantDelegation!.PairingGeneration
            ? "行之已连接。上次启动结果尚未核实，请先到行之确认。" : "";
        ObserveDelegationExpiry();
        ObserveDelegation();
    }

    /// <summary>
    /// Stops polling and disconnects; the run itself is not cancelled by this.
    /// </summary>
    private async Task DisconnectDelegationAsync()
    {
        StopDelegationObservation();
        await _claimantDelegation!.DisconnectAsync();
        if (_disposed) return;
        DelegationConfirmed = false;
        _delegationRun = null;
        _delegationRunUnavailable = false;
        OldDelegationReviewed = false;
        DelegationNotice = "已断开共工的连接。正在执行的任务和授权可在行之中处理。";
    }

    /// <summary>
    /// Starts at most one expiry watcher per connection instance, compared by reference.
    /// </summary>
    private void ObserveDelegationExpiry()
    {
        var connection = DelegationConnection;
        if (connection is null || ReferenceEquals(_delegationExpiryObserved, connection)) return;
        _delegationExpiryObserved = connection;
        _ = ObserveDelegationExpiryAsync(connection, _cancellation.Token);
    }

    /// <summary>
    /// When the connection ends and the session still holds that same connection, polling stops and
    /// the setup is opened again with a notice.
    /// </summary>
    private async Task ObserveDelegationExpiryAsync(MilanorBraneRenDelegationClient connection,
        CancellationToken ct)
    {
        try
        {
            await connection.ConnectionEnded.WaitAsync(ct);
            if (_disposed || !ReferenceEquals(_claimantDelegation?.Connection, connection)) return;
            StopDelegationObservation();
            DelegationConfirmed = false;
            IsDelegationSetupExpanded = ShowDelegationSetup;
            DelegationNotice = "与行之的连接已断开。重新连接后可核对原委托。";
            NotifyDelegation();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Starts a run for the selected assignment. Every input is captured first, and
    /// ValidateDelegationAsync checks the fresh task, including that the title and requirements
    /// equal the version the user reviewed.
    /// </summary>
    private async Task StartDelegationAsync()
    {
        var ct = _cancellation.Token;
        var assignmentId = SelectedWork!.Value.Id;
        var selection = _delegationSelection;
        var version = DelegationTaskVersion!;
        var revision = _task!.Revision;
        var connection = DelegationConnection!;
        var pairing = _claimantDelegation!.PairingGeneration;
        await ValidateDelegationAsync(assignmentId, selection, revision, version.Number, ct, version);
        // An open receipt without a run id is reused with its OperationId, so a repeated start is
        // sent with the same operation id; otherwise a new receipt with a fresh 32-hex-digit id is
        // created.
        var receipt = _delegationReceipt is { RunId: null, IsClosed: false } resume ? resume :
            new(TaskId, assignmentId, revision, version.Number, Guid.NewGuid().ToString("N"), pairing, null, null, false);
        // The receipt is saved before StartAsync, so a start whose reply is lost still leaves a
        // record of its operation id.
        receipt = await _claimantDelegation.SaveAsync(receipt, ct);
        RequireCurrentSelection(assignmentId, selection);
        _delegationReceipt = receipt;
        _delegationRun = null;
        _delegationRunUnavailable = false;
        DelegationConfirmed = false;
        IsDelegationSetupExpanded = false;
        var result = await connection.StartAsync(new(receipt.OperationId, TaskId, assignmentId,
            revision, version.Number, version.Title, BuildRequirements(version)), ct);
        receipt = receipt with { RunId = result.RunId, TerminalStatus = TerminalStatus(result) };
        // Saved with CancellationToken.None so the returned run id is stored even if the view is
        // disposed meanwhile.
        receipt = await _claimantDelegation.SaveAsync(receipt, CancellationToken.None);
        if (!IsCurrentSelection(assignmentId, selection)) return;
        _delegationReceipt = receipt;
        _delegationRun = result;
        ObserveDelegation();
    }

    /// <summary>
    /// Restarts polling for the current receipt's run unless the view is disposed, there is no
    /// connection, the receipt has no run or was closed by hand, the result was submitted, or the
    /// known run is no longer active.
    /// </summary>
    private void ObserveDelegation()
    {
        StopDelegationObservation();
        if (_disposed || DelegationConnection is not { } connection ||
            _delegationReceipt is not { RunId: { } runId, ManuallyClosed: false } receipt ||
            HasSubmittedDelegation || _delegationRun is { } current && !IsActiveRun(current)) return;
        var source = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        _delegationObservation = source;
        _ = PollDelegationAsync(connection, receipt.AssignmentId, _delegationSelection, runId, source.Token);
    }

    /// <summary>
    /// Polls the run every two seconds, the first query running at once. A tick is skipped while a
    /// delegation command is busy, and the loop ends after a non-active status or a selection
    /// change.
    /// </summary>
    private async Task PollDelegationAsync(MilanorBraneRenDelegationClient connection,
        Guid assignmentId, int selection, string runId, CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (IsCurrentSelection(assignmentId, selection) && !ct.IsCancellationRequested)
            {
                if (!_delegationBusy)
                {
                    var result = await connection.GetAsync(runId, ct);
                    if (!IsCurrentSelection(assignmentId, selection) || ct.IsCancellationRequested) break;
                    await RememberTerminalStatusAsync(result, ct);
                    if (!IsCurrentSelection(assignmentId, selection) || ct.IsCancellationRequested) break;
                    _delegationRunUnavailable = false;
                    _delegationRun = result;
                    NotifyDelegation();
                    if (!IsActiveRun(result)) break;
                }
                if (!await timer.WaitForNextTickAsync(ct)) break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsCurrentSelection(assignmentId, selection) && !ct.IsCancellationRequested &&
                !HasSubmittedDelegation)
            {
                await InvalidateEndedDelegationAsync(connection, exception);
                if (!IsCurrentSelection(assignmentId, selection)) return;
                // A run_not_found error marks the run unavailable, which lets
                // CanAcknowledgeOldDelegation allow closing the old receipt.
                _delegationRunUnavailable = exception is MilanorDelegationException { Code: "run_not_found" };
                DelegationNotice = DelegationError(exception);
                NotifyDelegation();
            }
        }
    }

    /// <summary>
    /// Fetches the run once on request; run_not_found marks it unavailable before the error is
    /// rethrown to DelegationCommand.
    /// </summary>
    private async Task RefreshDelegationAsync()
    {
        StopDelegationObservation();
        var receipt = _delegationReceipt!;
        var selection = _delegationSelection;
        DelegationRun result;
        try
        {
            result = await DelegationConnection!.GetAsync(receipt.RunId!, _cancellation.Token);
        }
        catch (MilanorDelegationException exception) when (IsCurrentSelection(receipt.AssignmentId, selection))
        {
            _delegationRunUnavailable = exception.Code == "run_not_found";
            throw;
        }
        if (!IsCurrentSelection(receipt.AssignmentId, selection)) return;
        await RememberTerminalStatusAsync(result, _cancellation.Token);
        if (!IsCurrentSelection(receipt.AssignmentId, selection)) return;
        _delegationRun = result;
        _delegationRunUnavailable = false;
        DelegationNotice = "";
        ObserveDelegation();
    }

    /// <summary>
    /// Closes an old receipt in the local store and clears its run state, so a new round can be
    /// prepared.
    /// </summary>
    private async Task AcknowledgeOldDelegationAsync()
    {
        var receipt = _delegationReceipt!;
        var selection = _delegationSelection;
        StopDelegationObservation();
        var closed = await _claimantDelegation!.AcknowledgeClosedAsync(receipt, _cancellation.Token);
        if (!IsCurrentSelection(receipt.AssignmentId, selection)) return;
        _delegationReceipt = closed;
        _delegationRun = null;
        _delegationRunUnavailable = false;
        OldDelegationReviewed = false;
        DelegationConfirmed = false;
        DelegationNotice = "已结束旧委托的本机记录。需要重新开工时，请再次核对任务和工作区。";
    }

    /// <summary>
    /// Sends a stop request and records any terminal status; polling resumes and ends once the run
    /// is no longer active.
    /// </summary>
    private async Task CancelDelegationAsync()
    {
        StopDelegationObservation();
        var receipt = _delegationReceipt!;
        var selection = _delegationSelection;
        var result = await DelegationConnection!.CancelAsync(receipt.RunId!, _cancellation.Token);
        if (!IsCurrentSelection(receipt.AssignmentId, selection)) return;
        await RememberTerminalStatusAsync(result, _cancellation.Token);
        if (!IsCurrentSelection(receipt.AssignmentId, selection)) return;
        _delegationRun = result;
        DelegationNotice = "已向行之发出停止请求。";
        ObserveDelegation();
    }

    /// <summary>
    /// Approves the shown plan after re-validating against the reviewed version; observation is
    /// stopped during the call and restarted in finally while the selection is unchanged.
    /// </summary>
    private async Task ApproveDelegationPlanAsync()
    {
        var receipt = _delegationReceipt!;
        var selection = _delegationSelection;
        var run = _delegationRun!;
        var plan = CurrentDelegationPlan!;
        var connection = DelegationConnection!;
        var ct = _cancellation.Token;
        StopDelegationObservation();
        try
        {
            await ValidateDelegationAsync(receipt.AssignmentId, selection, receipt.TaskRevision, receipt.TaskVersion, ct, DelegationTaskVersion);
            // The run or connection may have been replaced while validating; the approval is then
            // abandoned as a cancellation.
            if (!ReferenceEquals(_delegationRun, run) || !ReferenceEquals(DelegationConnection, connection))
            {
                throw new OperationCanceledException();
            }

            // The plan is removed from the local run first, so HasDelegationPlan turns false and
            // the approve button cannot be used again during the call.
            _delegationRun = run with { Plan = null };
            var result = await connection.ApprovePlanAsync(run.RunId, plan, ct);
            if (!IsCurrentSelection(receipt.AssignmentId, selection))
            {
                return;
            }

            await RememberTerminalStatusAsync(result, ct);
            if (!IsCurrentSelection(receipt.AssignmentId, selection))
            {
                return;
            }

            _delegationRun = result;
            DelegationNotice = "已确认执行计划。";
        }
        finally
        {
            if (IsCurrentSelection(receipt.AssignmentId, selection))
            {
                ObserveDelegation();
            }
        }
    }

    /// <summary>
    /// Downloads a completed run's artifact into an in-memory draft after re-validating the task;
    /// the draft must be reviewed before it can be submitted.
    /// </summary>
    private async Task ImportDelegationAsync()
    {
        var receipt = _delegationReceipt!;
        var selection = _delegationSelection;
        var run = _delegationRun!;
        var artifact = run.Artifact!;
        var ct = _cancellation.Token;
        await ValidateDelegationAsync(receipt.AssignmentId, selection, receipt.TaskRevision, receipt.TaskVersion, ct);
        // The reported size must lie between 1 and 10485760 bytes (10 MB), the same limit as
        // manual uploads.
        if (artifact.Size is < 1 or > 10485760L)
        {
            throw new InvalidOperationException("行之成果超过共工单文件交付限制，无法导入草稿。");
        }
        var bytes = await DelegationConnection!.DownloadArtifactAsync(run.RunId, artifact, ct);
        RequireCurrentSelection(receipt.AssignmentId, selection);
        _delegatedDraft = new(receipt, artifact, bytes);
        ReviewedDelegatedDraft = false;
        if (string.IsNullOrWhiteSpace(DeliveryContent))
        {
            DeliveryContent = "行之协作成果，请查看交付附件。";
        }
        DelegationNotice = "成果已添加到本机草稿。请先审阅，再确认提交交付。";
        OnPropertyChanged(nameof(PendingArtifactsSummary));
    }

    /// <summary>
    /// Saves the imported draft for review. Bytes go to a temporary file beside the destination,
    /// for example "report.pdf.&lt;32 hex&gt;.tmp", which is moved over the destination only if the
    /// selection is unchanged and nothing was cancelled.
    /// </summary>
    internal async Task SaveDelegatedDraftAsync(DelegationArtifact expected, string destination)
    {
        if (_delegatedDraft is not { } draft || !ReferenceEquals(draft.Artifact, expected))
        {
            return;
        }
        var selection = _delegationSelection;
        var ct = _cancellation.Token;
        await ValidateDelegationAsync(draft.Receipt.AssignmentId, selection,
            draft.Receipt.TaskRevision, draft.Receipt.TaskVersion, ct);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, draft.Bytes, ct);
            RequireCurrentSelection(draft.Receipt.AssignmentId, selection);
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
        }
        finally
        {
            // Removes the temporary file if the move did not happen; after a successful move there
            // is nothing left to delete.
            File.Delete(temporary);
        }
        if (IsCurrentSelection(draft.Receipt.AssignmentId, selection))
        {
            DelegationNotice = "成果已保存，可打开审阅。";
        }
    }

    /// <summary>
    /// Uploads the imported draft as a delivery file. It re-validates, checks that the server
    /// supports delegated delivery, and returns the cached upload when one exists.
    /// </summary>
    private async Task<DeliveryArtifactRequest> UploadDelegatedDraftAsync(DelegatedDraft draft, CancellationToken ct)
    {
        var receipt = draft.Receipt;
        var selection = _delegationSelection;
        await ValidateDelegationAsync(receipt.AssignmentId, selection, receipt.TaskRevision, receipt.TaskVersion, ct);
        await _client.EnsureDelegatedDeliverySupportedAsync(ct);
        RequireCurrentSelection(receipt.AssignmentId, selection);
        if (!ReferenceEquals(_delegatedDraft, draft))
        {
            throw new OperationCanceledException();
        }
        if (draft.Uploaded is { } uploadedArtifact)
        {
            return uploadedArtifact;
        }
        // The key comes from the operation id and the artifact's hash, so a retried upload of the
        // same result reuses it.
        var fileKey = "desktop:delegation:" + receipt.OperationId + ":" + draft.Artifact.Sha256;
        var response = await _client.UploadDeliveryArtifactAsync(
            TaskId, receipt.AssignmentId, draft.Artifact.Name, "application/octet-stream",
            draft.Bytes, fileKey, ct);
        var upload = JsonSerializer.Deserialize<DeliveryArtifactUploadResponse>(
            response, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("共工未返回完整的附件回执。");
        // The server's size and hash must match the reviewed artifact, or the upload is rejected.
        if (upload.Size != draft.Artifact.Size || !string.Equals(upload.Sha256, draft.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("共工附件与已审阅成果不一致。");
        }
        // The metadata records the delegation operation id, which IsDelegationSubmissionArtifact
        // later reads to detect that this result was submitted.
        var uploaded = new DeliveryArtifactRequest("file", upload.Name, upload.Uri, null, JsonSerializer.Serialize(new
        {
            upload.Sha256,
            upload.Size,
            upload.ContentType,
            delegationOperationId = receipt.OperationId
        }));
        draft.Uploaded = uploaded;
        await ValidateDelegationAsync(receipt.AssignmentId, selection, receipt.TaskRevision, receipt.TaskVersion, ct);
        if (!ReferenceEquals(_delegatedDraft, draft))
        {
            throw new OperationCanceledException();
        }
        return uploaded;
    }

    /// <summary>
    /// Re-reads the task and throws unless the actor, task id, revision, assignment version and
    /// delegation eligibility are unchanged. With a reviewed version it also compares the title and
    /// built requirements text.
    /// </summary>
    private async Task ValidateDelegationAsync(Guid assignmentId, int selection, int revision,
        int version, CancellationToken ct, TaskVersionResponse? reviewedVersion = null)
    {
        RequireCurrentSelection(assignmentId, selection);
        var task = await _client.GetTaskAsync(TaskId, ct);
        RequireCurrentSelection(assignmentId, selection);
        if (_client.ActorId != _actorId || task.Id != TaskId || task.Revision != revision ||
            task.Assignments.FirstOrDefault(item => item.Id == assignmentId) is not { } current ||
            current.TaskVersionNumber != version || !IsDelegationAssignment(task, current))
        {
            throw new InvalidOperationException("任务或接取单已经变化，请重新打开任务核对原委托后再操作。");
        }
        if (reviewedVersion is not null &&
            (task.Versions.FirstOrDefault(v => v.Number == version) is not { ModelRequirementsJson: not null } currentVersion ||
                currentVersion.Title != reviewedVersion.Title ||
                BuildRequirements(currentVersion) != BuildRequirements(reviewedVersion)))
        {
            throw new InvalidOperationException("无法确认原任务要求，请重新打开任务并审阅委托内容。");
        }
    }

    /// <summary>
    /// Eligible only for the actor's own assignment in Claimed, EngagementConfirmed or Submitted on
    /// a VersionConfirmed or InProgress task, with no due date or one still ahead of UTC now.
    /// </summary>
    private bool IsDelegationAssignment(TaskResponse task, AssignmentResponse assignment) =>
        task.Id == TaskId && task.Status is "VersionConfirmed" or "InProgress" &&
        assignment.SupplierId == _actorId &&
        assignment.Status is "Claimed" or "EngagementConfirmed"
            or "Submitted" &&
        (assignment.DueAt is not { } dueAt || dueAt > DateTimeOffset.UtcNow);
    /// <summary>
    /// The receipt matches what is shown only for the same task revision and the same claimed
    /// version number.
    /// </summary>
    private bool MatchesDisplayedRevision(ClaimantDelegationReceipt receipt) =>
        _task?.Revision == receipt.TaskRevision && SelectedWork?.Value.TaskVersionNumber == receipt.TaskVersion;
    /// <summary>
    /// Current means not disposed, the same selection counter and the same assignment still
    /// selected.
    /// </summary>
    private bool IsCurrentSelection(Guid assignmentId, int selection) => !_disposed && _delegationSelection == selection &&
        SelectedWork?.Value.Id == assignmentId;
    private void RequireCurrentSelection(Guid assignmentId, int selection)
    {
        if (!IsCurrentSelection(assignmentId, selection))
        {
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// The exact text sent with a run; ValidateDelegationAsync compares it to detect changed
    /// requirements.
    /// </summary>
    private static string BuildRequirements(TaskVersionResponse version) =>
        $"{version.Description}\n\n任务要求\n{version.ModelRequirementsJson}\n\n交付规范\n{version.DeliverySpecJson}";

    /// <summary>
    /// On an authorization_ended error for the session's current connection, polling stops,
    /// confirmations are reset and the session disconnects; other errors or replaced connections
    /// are left alone.
    /// </summary>
    private async Task InvalidateEndedDelegationAsync(MilanorBraneRenDelegationClient? connection, Exception error)
    {
        if (_disposed || connection is null || error is not MilanorDelegationException
            {
                Code: "authorization_ended"
            } ||
            !ReferenceEquals(_claimantDelegation?.Connection, connection))
        {
            return;
        }
        StopDelegationObservation();
        DelegationConfirmed = false;
        OldDelegationReviewed = false;
        await _claimantDelegation.DisconnectAsync();
    }

    private static bool IsActiveRun(DelegationRun run) => run.Status is "queued"
        or "running" or "awaitingApproval"
        or "awaiting_approval";

    /// <summary>
    /// Returns true only for an object metadata document whose delegationOperationId is a string
    /// equal to the operation id; missing or malformed metadata gives false.
    /// </summary>
    private static bool IsDelegationSubmissionArtifact(DeliveryArtifactResponse artifact,
        string operationId)
    {
        if (string.IsNullOrEmpty(artifact.MetadataJson))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(artifact.MetadataJson);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(
                    "delegationOperationId", out var value) &&
                value.ValueKind == JsonValueKind.String && value.GetString() == operationId;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps completed, failed, cancelled and interrupted to themselves and every other status to
    /// null.
    /// </summary>
    private static string? TerminalStatus(DelegationRun run) => run.Status is "completed"
        or "failed" or "cancelled" or "interrupted"
        ? run.Status : null;

    /// <summary>
    /// Stores a newly reached terminal status once for the receipt's own run; the field is replaced
    /// only if the receipt was not swapped meanwhile.
    /// </summary>
    private async Task RememberTerminalStatusAsync(DelegationRun run, CancellationToken ct)
    {
        var terminal = TerminalStatus(run);
        if (terminal is null || _delegationReceipt is not { } receipt || receipt.RunId != run.RunId ||
            receipt.TerminalStatus == terminal)
        {
            return;
        }
        var saved = await _claimantDelegation!.SaveAsync(receipt with { TerminalStatus = terminal }, ct);
        if (ReferenceEquals(_delegationReceipt, receipt))
        {
            _delegationReceipt = saved;
        }
    }

    /// <summary>
    /// Ambiguous delegation errors get a fixed message asking to check after reconnecting; other
    /// delegation and validation errors show their own message, and anything else a generic retry
    /// message.
    /// </summary>
    private static string DelegationError(Exception exception) => exception switch
    {
        MilanorDelegationException { IsAmbiguous: true } => "暂时无法核对行之结果。请恢复连接后查询原委托。",
        MilanorDelegationException error => error.Message,
        InvalidOperationException error => error.Message,
        _ => "暂时无法读取委托记录或连接行之，请重试查询。",
    };

    /// <summary>
    /// Cancels and disposes the current poll's token source; safe to call when none is running.
    /// </summary>
    private void StopDelegationObservation()
    {
        _delegationObservation?.Cancel();
        _delegationObservation?.Dispose();
        _delegationObservation = null;
    }
    /// <summary>
    /// Clears the pairing text and stops polling; Dispose calls it before cancelling the shared
    /// token.
    /// </summary>
    private void DisposeDelegation()
    {
        _delegationPairing = "";
        StopDelegationObservation();
    }
}
