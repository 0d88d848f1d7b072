/*
 * Models one task as an aggregate that moves through publication, clarification, optional review,
 * claiming by suppliers, delivery, acceptance, reward release and settlement, disputes, and
 * closing or cancellation. Each public command validates its actor and text inputs, checks the
 * task or assignment status it needs, changes the in-memory lists, and appends a TaskEvent through
 * RecordEvent. Assignments, submissions, disputes and reward entries are records that are replaced
 * in place with `with` copies, and RecalculateStatus derives the task status from them after most
 * assignment changes. Several queries read data back from event metadata: engagement
 * confirmations, rework reason and due date, accepted submission, and the task version at claim
 * time. This makes the event log part of the state. Create builds a new task and records its
 * publication events, while Rehydrate rebuilds a stored task without recording any.
 */
namespace BraneRen.Milanor.Domain;

public sealed class MilanorTask
{
    /// <summary>
    /// Version snapshots appended by ConfirmVersion and UpdateDetails; the list's Count is stamped
    /// into assignment events as taskVersion.
    /// </summary>
    private readonly List<TaskVersion> _versions = [];
    /// <summary>
    /// Deliveries from all assignments; a submission's Number is this list's Count plus one at
    /// submit time, so numbers run across the whole task, not per assignment.
    /// </summary>
    private readonly List<DeliverySubmission> _submissions = [];
    private readonly List<DisputeCase> _disputes = [];
    /// <summary>
    /// Append-only log; besides recording history, it is read back for engagement confirmations,
    /// rework reasons and due dates, accepted submission numbers and task versions.
    /// </summary>
    private readonly List<TaskEvent> _events = [];
    /// <summary>
    /// Assignment records are replaced in place by index with `with` copies, so an index found by
    /// FindAssignmentIndex stays valid within one command.
    /// </summary>
    private readonly List<TaskAssignment> _assignments = [];

    /// <summary>
    /// Persistence counter kept separate from the Versions list; it starts at 1 and changes only
    /// through Rehydrate or SetPersistenceVersion.
    /// </summary>
    public int Version { get; private set; } = 1;

    /// <summary>
    /// Shared by Create and Rehydrate; it trims and normalizes inputs and always starts the task as
    /// Published, leaving Rehydrate to override Status afterwards.
    /// </summary>
    private MilanorTask(
        Guid id,
        string requesterId,
        string title,
        string description,
        DateTimeOffset publishedAt,
        decimal? rewardAmount,
        string rewardCurrency,
        string taskTypeKey,
        Guid? taskTemplateVersionId,
        string? requirementsJson,
        string? deliverySpecJson,
        MilanorRewardStatus rewardStatus,
        ClaimPolicy claimRules,
        RewardPolicy rewardRules,
        bool recordPublication)
    {
        Id = id;
        RequesterId = requesterId.Trim();
        Title = title.Trim();
        Description = description.Trim();
        Status = MilanorTaskStatus.Published;
        PublishedAt = publishedAt;
        RewardAmount = rewardAmount;
        RewardCurrency = rewardCurrency;
        TaskTypeKey = NormalizeTaskTypeKey(taskTypeKey);
        TaskTemplateVersionId = taskTemplateVersionId;
        RequirementsJson = NormalizeJson(requirementsJson);
        DeliverySpecJson = NormalizeJson(deliverySpecJson);
        RewardStatus = rewardStatus;
        // The normalized policies are stored, so later reads of ClaimRules and RewardRules never
        // see raw input.
        ClaimRules = claimRules.Normalize();
        RewardRules = rewardRules.Normalize();

        // Create passes true so a new task gets its TaskPublished event and, when a reward is set,
        // a RewardDeclared event; Rehydrate passes false so reloading does not append them again.
        if (recordPublication)
        {
            RecordEvent("TaskPublished", RequesterId, publishedAt, null);
            if (RewardAmount.HasValue)
            {
                RecordEvent(
                    "RewardDeclared",
                    RequesterId,
                    publishedAt,
                    new Dictionary<string, string>
                    {
                        ["amount"] = RewardAmount.Value.ToString("0.00"),
                        ["currency"] = RewardCurrency,
                        ["settlementMode"] = "business_flow_only"
                    });
            }
        }
    }

    public Guid Id { get; }
    public string RequesterId { get; }
    public string Title { get; private set; }
    public string Description { get; private set; }
    public MilanorTaskStatus Status { get; private set; }
    public DateTimeOffset PublishedAt { get; }
    public decimal? RewardAmount { get; }
    /// <summary>
    /// Holds null when no reward amount was given, because NormalizeReward returns a null currency
    /// in that case; later code falls back to "CNY".
    /// </summary>
    public string RewardCurrency { get; }
    public string TaskTypeKey { get; private set; }
    public Guid? TaskTemplateVersionId { get; private set; }
    public string RequirementsJson { get; private set; }
    public string DeliverySpecJson { get; private set; }
    public MilanorRewardStatus RewardStatus { get; private set; }
    public ClaimPolicy ClaimRules { get; private set; }
    public RewardPolicy RewardRules { get; private set; }
    public IReadOnlyList<TaskVersion> Versions => _versions;
    public IReadOnlyList<DeliverySubmission> Submissions => _submissions;
    public IReadOnlyList<DisputeCase> Disputes => _disputes;
    public IReadOnlyList<TaskEvent> Events => _events;
    public IReadOnlyList<TaskAssignment> Assignments => _assignments;

    /// <summary>
    /// Counts the assignments whose IsActive is true, whatever their status.
    /// </summary>
    public int FilledSlots =>
        _assignments.Count(assignment => assignment.IsActive);

    /// <summary>
    /// False when there are no active assignments, so a task without active work never counts as
    /// fully accepted.
    /// </summary>
    public bool AllActiveAccepted =>
        _assignments.Any(assignment => assignment.IsActive)
        && _assignments.Where(assignment => assignment.IsActive).All(assignment => assignment.Status == AssignmentStatus.Accepted);

    public int OpenSlots
    {
        get
        {
            var capacity = ClaimRules.EffectiveSlotCapacity;
            // int.MaxValue stands for unlimited capacity and is returned unchanged; otherwise the
            // difference is floored at zero, e.g. capacity 3 with 1 filled gives 2, and with 4
            // filled gives 0.
            return capacity == int.MaxValue ? int.MaxValue : Math.Max(0, capacity - FilledSlots);
        }
    }

    /// <summary>
    /// Non-throwing check that mirrors RequestAssignment's gates in this order: status, claim
    /// window, mode, then slots.
    /// </summary>
    public bool IsOpenForClaim(DateTimeOffset now)
    {
        if (Status is not (MilanorTaskStatus.VersionConfirmed or MilanorTaskStatus.InProgress))
            return false;
        if (ClaimRules.OpensAt is { } opensAt && now < opensAt)
            return false;
        if (ClaimRules.ClosesAt is { } closesAt && now > closesAt)
            return false;
        // Assigned tasks are filled only through AssignSupplier, so they never report as open.
        if (ClaimRules.Mode == ClaimMode.Assigned)
            return false;
        // Contest mode ignores slot capacity here, matching RequestAssignment, which skips
        // EnsureCapacity for contests.
        if (ClaimRules.Mode == ClaimMode.Contest)
            return true;
        return OpenSlots > 0;
    }

    /// <summary>
    /// Rebuilds a stored task. Collections are appended in the given order, and that order matters
    /// because lookups take the first or last matching event or submission, and new numbers come
    /// from list counts.
    /// </summary>
    public static MilanorTask Rehydrate(
        Guid id,
        string requesterId,
        string title,
        string description,
        MilanorTaskStatus status,
        DateTimeOffset publishedAt,
        int version,
        decimal? rewardAmount,
        string rewardCurrency,
        string taskTypeKey,
        Guid? taskTemplateVersionId,
        string? requirementsJson,
        string? deliverySpecJson,
        MilanorRewardStatus rewardStatus,
        ClaimPolicy claimRules,
        RewardPolicy rewardRules,
        IEnumerable<TaskVersion> versions,
        IEnumerable<DeliverySubmission> submissions,
        IEnumerable<DisputeCase> disputes,
        IEnumerable<TaskEvent> events,
        IEnumerable<TaskAssignment> assignments)
    {
        // The object initializer runs after the constructor, so the stored status and version
        // replace the Published status and version 1 set there.
        var task = new MilanorTask(
            id,
            requesterId,
            title,
            description,
            publishedAt,
            rewardAmount,
            rewardCurrency,
            taskTypeKey,
            taskTemplateVersionId,
            requirementsJson,
            deliverySpecJson,
            rewardStatus,
            claimRules,
            rewardRules,
            recordPublication: false)
        {
            Status = status,
            Version = version,
        };

        task._versions.AddRange(versions);
        task._submissions.AddRange(submissions);
        task._disputes.AddRange(disputes);
        task._events.AddRange(events);
        task._assignments.AddRange(assignments);

        return task;
    }

    /// <summary>
    /// Lets the persistence layer set the counter after a save; values below 1 are refused.
    /// </summary>
    public void SetPersistenceVersion(int version)
    {
        if (version < 1)
            throw new DomainValidationException("任务版本号必须为正数。");
        Version = version;
    }

    /// <summary>
    /// Validates inputs, fills in default claim and reward policies, and builds a task that records
    /// its publication events.
    /// </summary>
    public static MilanorTask Create(
        Guid id,
        string requesterId,
        string title,
        string description,
        DateTimeOffset publishedAt,
        decimal? rewardAmount = null,
        string rewardCurrency = "CNY",
        string? taskTypeKey = null,
        Guid? taskTemplateVersionId = null,
        string? requirementsJson = null,
        string? deliverySpecJson = null,
        ClaimPolicy? claimRules = null,
        RewardPolicy? rewardRules = null)
    {
        if (id == Guid.Empty)
            throw new DomainValidationException("请提供任务 id。");

        EnsureActor(requesterId);
        EnsureText(title, nameof(title));
        EnsureText(description, nameof(description));

        // Returns a null amount and currency when no reward is given, otherwise the rounded amount
        // and "CNY".
        var normalizedReward = NormalizeReward(rewardAmount, rewardCurrency);
        var effectiveClaimRules = claimRules ?? ClaimPolicy.Default;
        // An explicit rewardRules wins; otherwise a declared amount implies a Fixed policy and no
        // amount implies RewardPolicy.None.
        var effectiveRewardRules = rewardRules ?? (normalizedReward.amount.HasValue
            ? new RewardPolicy(RewardMode.Fixed, null, null, null)
            : RewardPolicy.None);
        // One undivided fixed amount cannot be shared across slots. For example, capacity 3 with
        // reward 100 and no rewardRules defaults to Fixed and is rejected, while a PerUnit or
        // Staged policy passes.
        if (effectiveClaimRules.EffectiveSlotCapacity > 1 && effectiveRewardRules.Mode == RewardMode.Fixed)
            throw new DomainValidationException("多人任务必须明确按人奖励或分阶段奖励，不能使用未区分范围的固定奖励。");

        return new MilanorTask(
            id,
            requesterId,
            title,
            description,
            publishedAt,
            normalizedReward.amount,
            normalizedReward.currency,
            NormalizeTaskTypeKey(taskTypeKey),
            taskTemplateVersionId,
            NormalizeJson(requirementsJson),
            NormalizeJson(deliverySpecJson),
            normalizedReward.amount.HasValue ? MilanorRewardStatus.Declared : MilanorRewardStatus.None,
            effectiveClaimRules,
            effectiveRewardRules,
            true);
    }

    /// <summary>
    /// Only a Published task can enter clarification, and this is the only way into the Clarifying
    /// state that ConfirmVersion requires.
    /// </summary>
    public void StartClarification(string actorId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureStatus(nameof(StartClarification), MilanorTaskStatus.Published);
        Status = MilanorTaskStatus.Clarifying;
        RecordEvent("ClarificationStarted", actorId, occurredAt);
    }

    /// <summary>
    /// Freezes the clarified terms as a new numbered version and opens the task for claims by
    /// moving it to VersionConfirmed.
    /// </summary>
    public TaskVersion ConfirmVersion(
        string actorId,
        string title,
        string description,
        DateTimeOffset occurredAt,
        string? taskTypeKey = null,
        Guid? taskTemplateVersionId = null,
        string? requirementsJson = null,
        string? deliverySpecJson = null,
        ClaimPolicy? claimRules = null,
        RewardPolicy? rewardRules = null)
    {
        EnsureActor(actorId);
        EnsureText(title, nameof(title));
        EnsureText(description, nameof(description));
        EnsureStatus(nameof(ConfirmVersion), MilanorTaskStatus.Clarifying);
        // Same multi-slot check as Create, applied to the rules as they will be after this call:
        // the supplied rules normalized, otherwise the current ones.
        if ((claimRules?.Normalize() ?? ClaimRules).EffectiveSlotCapacity > 1 && (rewardRules?.Normalize() ?? RewardRules).Mode == RewardMode.Fixed)
            throw new DomainValidationException("多人任务必须明确按人奖励或分阶段奖励，不能使用未区分范围的固定奖励。");

        // Number is one more than the count of existing versions, e.g. 2 after one earlier
        // confirmation. A blank type key or null JSON keeps the current value, so callers pass
        // only what changes.
        var version = new TaskVersion(
            _versions.Count + 1,
            title.Trim(),
            description.Trim(),
            actorId.Trim(),
            occurredAt,
            string.IsNullOrWhiteSpace(taskTypeKey) ? TaskTypeKey : NormalizeTaskTypeKey(taskTypeKey),
            NormalizeJson(requirementsJson ?? RequirementsJson),
            NormalizeJson(deliverySpecJson ?? DeliverySpecJson));
        _versions.Add(version);
        TaskTypeKey = version.TaskTypeKey;
        // A null template version id keeps the current one.
        TaskTemplateVersionId = taskTemplateVersionId ?? TaskTemplateVersionId;
        RequirementsJson = version.RequirementsJson;
        DeliverySpecJson = version.DeliverySpecJson;
        if (claimRules is not null)
            ClaimRules = claimRules.Normalize();
        if (rewardRules is not null)
            RewardRules = rewardRules.Normalize();
        Status = MilanorTaskStatus.VersionConfirmed;
        RecordEvent("TaskVersionConfirmed", actorId, occurredAt, new Dictionary<string, string>
        {
            ["version"] = version.Number.ToString()
        });
        return version;
    }

    /// <summary>
    /// Only the requester may change the title and description, and only while no assignment is
    /// active, so terms already agreed with a supplier are never rewritten.
    /// </summary>
    public TaskVersion UpdateDetails(
        string actorId,
        string title,
        string description,
        DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(title, nameof(title));
        EnsureText(description, nameof(description));

        if (!string.Equals(actorId.Trim(), RequesterId, StringComparison.Ordinal))
            throw new DomainValidationException("只有需求方可以修改任务。");

        EnsureStatus(nameof(UpdateDetails), MilanorTaskStatus.VersionConfirmed, MilanorTaskStatus.InProgress);
        if (_assignments.Any(item => item.IsActive))
            throw new DomainValidationException("任务已有履约中的接取单，约定已冻结。请另建任务或先处理现有接取单。");

        // Type key and JSON specs carry over unchanged; only the title and description can differ
        // from the task's current terms.
        var version = new TaskVersion(
            _versions.Count + 1,
            title.Trim(),
            description.Trim(),
            actorId.Trim(),
            occurredAt,
            TaskTypeKey,
            RequirementsJson,
            DeliverySpecJson);
        _versions.Add(version);
        Title = version.Title;
        Description = version.Description;
        RecordEvent("TaskUpdated", actorId, occurredAt, new Dictionary<string, string>
        {
            ["version"] = version.Number.ToString()
        });
        return version;
    }

    /// <summary>
    /// Review can be entered from Published or VersionConfirmed. RecalculateStatus leaves
    /// PendingReview untouched, so assignment changes cannot move the task out of it.
    /// </summary>
    public void MoveToPendingReview(string actorId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureStatus(nameof(MoveToPendingReview), MilanorTaskStatus.Published, MilanorTaskStatus.VersionConfirmed);
        Status = MilanorTaskStatus.PendingReview;
        RecordEvent("TaskPendingReview", actorId, occurredAt);
    }

    /// <summary>
    /// Approval returns the task to VersionConfirmed, whichever state it entered review from.
    /// </summary>
    public void ApprovePendingReview(string actorId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureStatus(nameof(ApprovePendingReview), MilanorTaskStatus.PendingReview);
        Status = MilanorTaskStatus.VersionConfirmed;
        RecordEvent("TaskReviewApproved", actorId, occurredAt);
    }

    /// <summary>
    /// Rejection ends the task: it is closed and its declared reward is cancelled.
    /// </summary>
    public void RejectPendingReview(string actorId, string reason, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(reason, nameof(reason));
        EnsureStatus(nameof(RejectPendingReview), MilanorTaskStatus.PendingReview);
        Status = MilanorTaskStatus.Closed;
        RewardStatus = MilanorRewardStatus.Cancelled;
        RecordEvent("TaskReviewRejected", actorId, occurredAt, new Dictionary<string, string>
        {
            ["reason"] = reason.Trim()
        });
    }

    /// <summary>
    /// A supplier claims or applies for a slot. Apply mode creates an Applied record that waits for
    /// ApproveAssignment; the other non-assigned modes create a Claimed record at once.
    /// </summary>
    public TaskAssignment RequestAssignment(
        string actorId,
        DateTimeOffset occurredAt,
        string? note = null,
        decimal? quantity = null)
    {
        EnsureActor(actorId);
        EnsureStatus(nameof(RequestAssignment), MilanorTaskStatus.VersionConfirmed, MilanorTaskStatus.InProgress);

        var supplierId = actorId.Trim();
        if (string.Equals(supplierId, RequesterId, StringComparison.Ordinal))
            throw new DomainValidationException("不能接取自己发布的任务。");

        if (ClaimRules.Mode == ClaimMode.Assigned)
            throw new DomainValidationException("这个任务由运营指派，不能直接接取。");

        // The checks run in this order: claim window, repeat policy, then capacity. A supplier
        // outside the window gets the window error even when the slots are full.
        EnsureClaimWindow(occurredAt);
        EnsureRepeatPolicy(supplierId, occurredAt);
        // Contest claims are immediate but skip EnsureCapacity, so any number of entrants can
        // claim; PickWinner later limits winners to the capacity. Apply mode defers the capacity
        // check to approval.
        var immediateClaim = ClaimRules.Mode != ClaimMode.Apply;
        if (immediateClaim && ClaimRules.Mode != ClaimMode.Contest)
            EnsureCapacity();

        // Sequence counts every earlier record of this supplier, closed ones included: a supplier
        // with one expired record and one accepted record gets sequence 3.
        var sequence = _assignments.Count(assignment => string.Equals(assignment.SupplierId, supplierId, StringComparison.Ordinal)) + 1;
        var assignment = new TaskAssignment(
            Guid.NewGuid(),
            supplierId,
            immediateClaim ? AssignmentStatus.Claimed : AssignmentStatus.Applied,
            sequence,
            occurredAt,
            immediateClaim ? occurredAt : null,
            null,
            null,
            null,
            quantity,
            null,
            NormalizeOptional(note));
        _assignments.Add(assignment);
        // Runs after the record is added so the task can move from VersionConfirmed to InProgress.
        RecalculateStatus();
        RecordEvent(
            immediateClaim ? "AssignmentClaimed" : "AssignmentRequested",
            supplierId,
            occurredAt,
            new Dictionary<string, string>
            {
                ["assignmentId"] = assignment.Id.ToString("D"),
                ["mode"] = ClaimRules.Mode.ToString(),
                ["repeat"] = ClaimRules.Repeat.ToString(),
                ["sequence"] = sequence.ToString()
            });
        return assignment;
    }

    /// <summary>
    /// Both the requester and the supplier must confirm. Each confirmation is an
    /// EngagementPartyConfirmed event, and the record moves from Claimed to EngagementConfirmed
    /// once both events exist.
    /// </summary>
    public TaskAssignment ConfirmEngagement(
        string actorId,
        Guid assignmentId,
        DateTimeOffset occurredAt,
        string? note = null)
    {
        EnsureActor(actorId);
        var normalizedActorId = actorId.Trim();
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(ConfirmEngagement), assignment, AssignmentStatus.Claimed, AssignmentStatus.EngagementConfirmed);

        if (!string.Equals(normalizedActorId, RequesterId, StringComparison.Ordinal)
            && !string.Equals(normalizedActorId, assignment.SupplierId, StringComparison.Ordinal))
        {
            throw new DomainValidationException("只有需求方或接取人可以确认合作。");
        }

        // A repeated confirmation by the same party returns the record unchanged and records
        // nothing, so the call is idempotent.
        var alreadyConfirmed = _events.Any(item =>
            item.Name == "EngagementPartyConfirmed"
            && item.Data.TryGetValue("assignmentId", out var value)
            && value == assignmentId.ToString("D")
            && string.Equals(item.ActorId, normalizedActorId, StringComparison.Ordinal));
        if (alreadyConfirmed)
            return assignment;

        RecordEvent("EngagementPartyConfirmed", normalizedActorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["note"] = note?.Trim() ?? ""
        });
        // Read after recording, so the current caller's confirmation is already counted.
        var requesterConfirmed = HasEngagementConfirmation(assignmentId, RequesterId);
        var supplierConfirmed = HasEngagementConfirmation(assignmentId, assignment.SupplierId);
        // Checked against Claimed so that a later call, which finds EngagementConfirmed, does not
        // make the transition again.
        if (requesterConfirmed && supplierConfirmed && assignment.Status == AssignmentStatus.Claimed)
        {
            _assignments[index] = assignment with
            {
                Status = AssignmentStatus.EngagementConfirmed,
                RespondedAt = occurredAt
            };
            RecalculateStatus();
            RecordEvent("EngagementConfirmed", normalizedActorId, occurredAt, new Dictionary<string, string>
            {
                ["assignmentId"] = assignmentId.ToString("D")
            });
        }

        return _assignments[index];
    }

    /// <summary>
    /// 兼容运营分派接口：直接进入已接取状态。
    /// </summary>
    public TaskAssignment AssignSupplier(string actorId, string supplierId, DateTimeOffset occurredAt)
    {
        // Unlike RequestAssignment, this skips the self-claim, claim window, repeat policy and
        // mode checks; only the task status and capacity are checked.
        EnsureActor(actorId);
        EnsureText(supplierId, nameof(supplierId));
        EnsureStatus(nameof(AssignSupplier), MilanorTaskStatus.VersionConfirmed, MilanorTaskStatus.InProgress);
        EnsureCapacity();

        var normalizedSupplierId = supplierId.Trim();
        var sequence = _assignments.Count(assignment => string.Equals(assignment.SupplierId, normalizedSupplierId, StringComparison.Ordinal)) + 1;
        var assignment = new TaskAssignment(
            Guid.NewGuid(),
            normalizedSupplierId,
            AssignmentStatus.Claimed,
            sequence,
            occurredAt,
            occurredAt);
        _assignments.Add(assignment);
        RecalculateStatus();
        // The event's actor is the caller making the assignment; the supplier appears only in the
        // data.
        RecordEvent("AssignmentAssigned", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignment.Id.ToString("D"),
            ["supplierId"] = normalizedSupplierId
        });
        return assignment;
    }

    /// <summary>
    /// Approving an application uses up a slot, so capacity is checked now rather than when the
    /// application was made.
    /// </summary>
    public TaskAssignment ApproveAssignment(string actorId, Guid assignmentId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        if (ClaimRules.Mode != ClaimMode.Apply)
            throw new DomainValidationException("只有申请制的任务需要审核。");

        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(ApproveAssignment), assignment, AssignmentStatus.Applied);
        EnsureCapacity();

        _assignments[index] = assignment with
        {
            Status = AssignmentStatus.Claimed,
            RespondedAt = occurredAt
        };
        RecalculateStatus();
        RecordEvent("AssignmentApproved", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["supplierId"] = assignment.SupplierId
        });
        return _assignments[index];
    }

    /// <summary>
    /// Rejection closes the record with the trimmed reason. It is allowed before work starts
    /// (Applied, Claimed) or after a delivery (Submitted); EngagementConfirmed and PreChecked
    /// records cannot be rejected here.
    /// </summary>
    public TaskAssignment RejectAssignment(string actorId, Guid assignmentId, string reason, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(reason, nameof(reason));
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(
            nameof(RejectAssignment),
            assignment,
            AssignmentStatus.Applied,
            AssignmentStatus.Claimed,
            AssignmentStatus.Submitted);
        _assignments[index] = assignment with
        {
            Status = AssignmentStatus.Rejected,
            ClosedAt = occurredAt,
            OutcomeReason = reason.Trim()
        };
        RecalculateStatus();
        RecordEvent("AssignmentRejected", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["supplierId"] = assignment.SupplierId,
            ["reason"] = reason.Trim()
        });
        return _assignments[index];
    }

    /// <summary>
    /// The supplier or the requester can release a record; the resulting status shows which stage
    /// was given up.
    /// </summary>
    public TaskAssignment ReleaseAssignment(string actorId, Guid assignmentId, string reason, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(reason, nameof(reason));
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        if (!string.Equals(assignment.SupplierId, actorId.Trim(), StringComparison.Ordinal)
            && !string.Equals(actorId.Trim(), RequesterId, StringComparison.Ordinal))
        {
            throw new DomainValidationException("只有接取人或需求方可以释放任务。");
        }

        // An application becomes Withdrawn and a claim becomes Cancelled; any other status,
        // including EngagementConfirmed, cannot be released.
        var status = assignment.Status switch
        {
            AssignmentStatus.Applied => AssignmentStatus.Withdrawn,
            AssignmentStatus.Claimed => AssignmentStatus.Cancelled,
            _ => throw new DomainValidationException("只有待审核的申请或已接取的任务可以释放。")
        };

        _assignments[index] = assignment with
        {
            Status = status,
            ClosedAt = occurredAt,
            OutcomeReason = reason.Trim()
        };
        RecalculateStatus();
        RecordEvent("AssignmentReleased", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["supplierId"] = assignment.SupplierId,
            ["status"] = status.ToString(),
            ["reason"] = reason.Trim()
        });
        return _assignments[index];
    }

    /// <summary>
    /// Sweeps Claimed and EngagementConfirmed records that are past their deadline and marks them
    /// Expired; the caller passes the current time.
    /// </summary>
    public IReadOnlyList<TaskAssignment> ExpireStaleAssignments(DateTimeOffset occurredAt)
    {
        var expired = new List<TaskAssignment>();
        for (var index = 0; index < _assignments.Count; index++)
        {
            var assignment = _assignments[index];
            if (assignment.Status is not (AssignmentStatus.Claimed or AssignmentStatus.EngagementConfirmed))
                continue;
            // A rework due date applies only when it is later than the record's last response. A
            // response at or after that date, such as a dispute ruling that reopened the record,
            // discards it.
            var dueAt = GetAssignmentDueAt(assignment.Id);
            if (dueAt.HasValue && assignment.RespondedAt >= dueAt)
                dueAt = null;
            // Without a due date and with a timeout of zero or less, the record never expires.
            if (!dueAt.HasValue && ClaimRules.ClaimTimeoutMinutes <= 0)
                continue;

            // Example: with a 60-minute timeout and a record last responded to at 10:00, the
            // deadline is 11:00, and a sweep at exactly 11:00 expires it because the comparison is
            // strict. A rework due at 12:00 replaces that deadline even when the timeout is zero.
            var deadline = dueAt
                ?? (assignment.RespondedAt ?? assignment.CreatedAt).AddMinutes(ClaimRules.ClaimTimeoutMinutes);
            if (occurredAt < deadline)
                continue;

            _assignments[index] = assignment with
            {
                Status = AssignmentStatus.Expired,
                ClosedAt = occurredAt,
                OutcomeReason = "claim_timeout"
            };
            expired.Add(_assignments[index]);
            RecordEvent("AssignmentExpired", "system", occurredAt, new Dictionary<string, string>
            {
                ["assignmentId"] = assignment.Id.ToString("D"),
                ["supplierId"] = assignment.SupplierId
            });
        }

        // Status is recalculated once after the loop, and only when something expired.
        if (expired.Count > 0)
            RecalculateStatus();
        return expired;
    }

    /// <summary>
    /// Contest only: accepts one submitted entry as a winner, after checking that accepted winners
    /// have not already filled the capacity.
    /// </summary>
    public TaskAssignment PickWinner(string actorId, Guid assignmentId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        if (ClaimRules.Mode != ClaimMode.Contest)
            throw new DomainValidationException("只有悬赏任务支持选择中标者。");

        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(PickWinner), assignment, AssignmentStatus.Submitted);
        if (_assignments.Count(item => item.Status == AssignmentStatus.Accepted) >= ClaimRules.EffectiveSlotCapacity)
            throw new DomainValidationException("悬赏名额已满。");

        // Before the winner is accepted, every other entry that is Claimed or Submitted is
        // rejected as not_selected; entries in other statuses are left alone.
        for (var other = 0; other < _assignments.Count; other++)
        {
            if (other == index)
                continue;
            var item = _assignments[other];
            if (item.Status is AssignmentStatus.Claimed or AssignmentStatus.Submitted)
            {
                _assignments[other] = item with
                {
                    Status = AssignmentStatus.Rejected,
                    ClosedAt = occurredAt,
                    OutcomeReason = "not_selected"
                };
            }
        }

        // The winner goes through the same reward path as a normal acceptance, but its event is
        // named AssignmentWon.
        AcceptAssignmentInternal(index, actorId, occurredAt, "AssignmentWon");
        return _assignments[index];
    }

    /// <summary>
    /// Only the assigned supplier can deliver. While the record is Submitted the supplier may
    /// deliver again, and each delivery adds a new submission.
    /// </summary>
    public TaskAssignment SubmitDelivery(
        string actorId,
        Guid assignmentId,
        string content,
        DateTimeOffset occurredAt,
        IEnumerable<DeliveryArtifact>? artifacts = null,
        decimal? quantity = null)
    {
        EnsureActor(actorId);
        EnsureText(content, nameof(content));
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        if (!string.Equals(assignment.SupplierId, actorId.Trim(), StringComparison.Ordinal))
            throw new DomainValidationException("只有接取人可以提交交付。");
        EnsureAssignmentStatus(
            nameof(SubmitDelivery),
            assignment,
            AssignmentStatus.Claimed,
            AssignmentStatus.EngagementConfirmed,
            AssignmentStatus.Submitted);

        // Task-wide number: with three earlier submissions on other assignments, this one is 4.
        var submissionNumber = _submissions.Count + 1;
        var normalizedArtifacts = (artifacts ?? [])
            .Select(artifact => NormalizeArtifact(artifact, submissionNumber, actorId, occurredAt))
            .ToArray();

        var submission = new DeliverySubmission(
            submissionNumber,
            content.Trim(),
            actorId.Trim(),
            occurredAt,
            normalizedArtifacts,
            assignmentId,
            quantity);
        _submissions.Add(submission);
        // A null quantity keeps the quantity already on the record, which later drives PerUnit
        // rewards.
        _assignments[index] = assignment with
        {
            Status = AssignmentStatus.Submitted,
            SubmittedAt = occurredAt,
            Quantity = quantity ?? assignment.Quantity
        };
        RecalculateStatus();
        RecordEvent("DeliverySubmitted", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["submission"] = submission.Number.ToString(),
            ["quantity"] = (quantity ?? assignment.Quantity)?.ToString("0.##") ?? ""
        });
        return _assignments[index];
    }

    /// <summary>
    /// Validates one artifact and stamps it with the submission number, the submitter and the time.
    /// </summary>
    private static DeliveryArtifact NormalizeArtifact(
        DeliveryArtifact artifact,
        int submissionNumber,
        string actorId,
        DateTimeOffset occurredAt)
    {
        EnsureText(artifact.Kind, nameof(artifact.Kind));
        // Kind is trimmed and lower-cased before the allow-list check, so " Image " is accepted
        // and stored as "image".
        var kind = artifact.Kind.Trim().ToLowerInvariant();
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "text", "file", "image", "video", "link", "form", "attendance_proof", "api_result"
        };
        if (!allowed.Contains(kind))
            throw new DomainValidationException($"不支持的交付类型「{artifact.Kind}」。");
        // Either a URI or inline content is required; both may be present.
        if (string.IsNullOrWhiteSpace(artifact.Uri) && string.IsNullOrWhiteSpace(artifact.Content))
            throw new DomainValidationException("A delivery artifact must contain a URI or content.");

        return artifact with
        {
            Id = artifact.Id == Guid.Empty ? Guid.NewGuid() : artifact.Id,
            SubmissionNumber = submissionNumber,
            Kind = kind,
            SubmittedBy = actorId.Trim(),
            CreatedAt = occurredAt,
            MetadataJson = NormalizeJson(artifact.MetadataJson)
        };
    }

    /// <summary>
    /// Marks a submitted delivery as pre-checked, with required notes; Accept, RequestRework and
    /// OpenDispute all still accept that status.
    /// </summary>
    public TaskAssignment PassPrecheck(string actorId, Guid assignmentId, string notes, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(notes, nameof(notes));
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(PassPrecheck), assignment, AssignmentStatus.Submitted);
        _assignments[index] = assignment with { Status = AssignmentStatus.PreChecked };
        RecalculateStatus();
        RecordEvent("DeliveryPrechecked", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["notes"] = notes.Trim()
        });
        return _assignments[index];
    }

    /// <summary>
    /// Passing the submission number the reviewer saw prevents accepting a delivery that was
    /// replaced in the meantime; passing null accepts the latest one.
    /// </summary>
    public TaskAssignment Accept(string actorId, Guid assignmentId, DateTimeOffset occurredAt, int? submissionNumber = null)
    {
        EnsureActor(actorId);
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(Accept), assignment, AssignmentStatus.Submitted, AssignmentStatus.PreChecked);
        EnsureReviewedSubmission(assignmentId, submissionNumber);
        AcceptAssignmentInternal(index, actorId, occurredAt, "AssignmentAccepted");
        return _assignments[index];
    }

    /// <summary>
    /// Only the requester can send a delivery back. The record returns to Claimed with RespondedAt
    /// set to now, which restarts the claim timeout in ExpireStaleAssignments unless a due date is
    /// given.
    /// </summary>
    public TaskAssignment RequestRework(
        string actorId,
        Guid assignmentId,
        int submissionNumber,
        string reason,
        DateTimeOffset occurredAt,
        DateTimeOffset? dueAt = null)
    {
        EnsureActor(actorId);
        EnsureText(reason, nameof(reason));
        if (actorId.Trim() != RequesterId)
            throw new DomainValidationException("只有需求方可以要求返工。");
        // ExpireStaleAssignments ignores a due date that is not later than RespondedAt, so only a
        // future date can take effect.
        if (dueAt is { } returnDueAt && returnDueAt <= occurredAt)
            throw new DomainValidationException("返工截止时间必须晚于当前时间。");

        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(RequestRework), assignment, AssignmentStatus.Submitted, AssignmentStatus.PreChecked);
        EnsureReviewedSubmission(assignmentId, submissionNumber);

        _assignments[index] = assignment with
        {
            Status = AssignmentStatus.Claimed,
            RespondedAt = occurredAt,
            SubmittedAt = null,
            OutcomeReason = reason.Trim()
        };
        // The due date is stored in the round-trip "O" format, or as empty when none was given, so
        // GetAssignmentDueAt can parse it back.
        RecordEvent("DeliveryReworkRequested", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["submission"] = submissionNumber.ToString(),
            ["reason"] = reason.Trim(),
            ["dueAt"] = dueAt?.ToString("O") ?? ""
        });
        RecalculateStatus();
        return _assignments[index];
    }

    /// <summary>
    /// Fails when the assignment has no submission, or when a number is given that is not the
    /// assignment's latest; with null, only the existence of a submission is required.
    /// </summary>
    private void EnsureReviewedSubmission(Guid assignmentId, int? submissionNumber)
    {
        var current = _submissions.LastOrDefault(item => item.AssignmentId == assignmentId);
        if (current is null || (submissionNumber.HasValue && submissionNumber != current.Number))
            throw new DomainValidationException("交付版本已变化，请重新查看最新交付物后确认。");
    }

    /// <summary>
    /// RecordEvent stamps taskVersion onto every event that carries an assignmentId, so the first
    /// such event, normally the claim or request, gives the version count at that time. Returns 1
    /// when no event matches; a task that never had a confirmed version records 0.
    /// </summary>
    public int GetAssignmentTaskVersion(Guid assignmentId)
    {
        var evt = _events.FirstOrDefault(item =>
            item.Data.GetValueOrDefault("assignmentId") == assignmentId.ToString("D")
            && item.Data.ContainsKey("taskVersion"));
        return int.TryParse(evt?.Data.GetValueOrDefault("taskVersion"), out var version) ? version : 1;
    }

    /// <summary>
    /// Reads the submission number that RecordEvent attached to the last acceptance or win event;
    /// returns null when there is no such event or it carries no submission.
    /// </summary>
    public int? GetAcceptedSubmissionNumber(Guid assignmentId)
    {
        var evt = _events.LastOrDefault(item =>
            (item.Name is "AssignmentAccepted" or "AssignmentWon")
            && item.Data.GetValueOrDefault("assignmentId") == assignmentId.ToString("D"));
        return int.TryParse(evt?.Data.GetValueOrDefault("submission"), out var number) ? number : null;
    }

    /// <summary>
    /// Latest rework reason for the assignment, or null when no rework was requested.
    /// </summary>
    public string? GetReworkReason(Guid assignmentId)
    {
        var evt = _events.LastOrDefault(item =>
            item.Name == "DeliveryReworkRequested"
            && item.Data.GetValueOrDefault("assignmentId") == assignmentId.ToString("D"));
        return evt?.Data.GetValueOrDefault("reason");
    }

    /// <summary>
    /// Latest rework due date; returns null when no rework event exists or no due date was given,
    /// because the stored value then does not parse.
    /// </summary>
    public DateTimeOffset? GetAssignmentDueAt(Guid assignmentId)
    {
        var evt = _events.LastOrDefault(item =>
            item.Name == "DeliveryReworkRequested"
            && item.Data.GetValueOrDefault("assignmentId") == assignmentId.ToString("D"));
        return DateTimeOffset.TryParse(evt?.Data.GetValueOrDefault("dueAt"), out var dueAt) ? dueAt : null;
    }

    /// <summary>
    /// Shared by Accept, PickWinner and ResolveDispute. It builds reward entries under the budget,
    /// sums the earned and settled amounts onto the record, marks it Accepted and records events.
    /// </summary>
    private void AcceptAssignmentInternal(int index, string actorId, DateTimeOffset occurredAt, string eventName)
    {
        var assignment = _assignments[index];
        // Throws before any change when the entries would exceed the budget cap, leaving the
        // record untouched.
        var entries = BuildRewardEntries(assignment, occurredAt);
        var amount = entries
            .Where(entry => entry.Status is RewardEntryStatus.Earned or RewardEntryStatus.Settled)
            .Sum(entry => entry.Amount);

        _assignments[index] = assignment with
        {
            Status = AssignmentStatus.Accepted,
            AcceptedAt = occurredAt,
            RewardAmount = amount,
            RewardEntries = entries
        };
        // Pending staged entries alone do not make the reward ready; only an earned entry does,
        // e.g. from a stage triggered by delivery acceptance.
        if (entries.Any(entry => entry.Status == RewardEntryStatus.Earned))
        {
            RewardStatus = MilanorRewardStatus.ReadyForSettlement;
            RecordEvent("RewardSettlementReady", actorId, occurredAt, new Dictionary<string, string>
            {
                ["assignmentId"] = assignment.Id.ToString("D"),
                ["amount"] = amount.ToString("0.00"),
                ["currency"] = RewardCurrency ?? "CNY",
                ["settlementMode"] = "business_flow_only"
            });
        }
        // Recalculated after the record becomes Accepted, which can complete the task when no
        // slots remain open.
        RecalculateStatus();
        RecordEvent(eventName, actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignment.Id.ToString("D"),
            ["supplierId"] = assignment.SupplierId
        });
    }

    /// <summary>
    /// Moves one Pending reward stage to Earned, for stages that are not released automatically at
    /// acceptance.
    /// </summary>
    public TaskAssignment ReleaseRewardStage(string actorId, Guid assignmentId, string stageKey, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(stageKey, nameof(stageKey));
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        // Works on a copy of the entries, so the record is replaced only after the budget check
        // passes.
        var entries = assignment.Entries.ToList();
        var entryIndex = entries.FindIndex(entry => string.Equals(entry.StageKey, stageKey, StringComparison.Ordinal));
        if (entryIndex < 0)
            throw new DomainValidationException($"这条接取记录没有配置奖励阶段「{stageKey}」。");
        if (entries[entryIndex].Status != RewardEntryStatus.Pending)
            throw new DomainValidationException($"奖励阶段「{stageKey}」不是待发放状态。");

        // The budget is checked with an Earned copy of the entry. The stored entry is still
        // Pending, so it is not counted as committed and is not counted twice.
        EnsureBudget([entries[entryIndex] with { Status = RewardEntryStatus.Earned }]);
        entries[entryIndex] = entries[entryIndex] with { Status = RewardEntryStatus.Earned };
        _assignments[index] = assignment with
        {
            RewardEntries = entries,
            RewardAmount = entries
                .Where(entry => entry.Status is RewardEntryStatus.Earned or RewardEntryStatus.Settled)
                .Sum(entry => entry.Amount)
        };
        RewardStatus = MilanorRewardStatus.ReadyForSettlement;
        RecordEvent("RewardStageReleased", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["stageKey"] = stageKey,
            ["amount"] = entries[entryIndex].Amount.ToString("0.00")
        });
        return _assignments[index];
    }

    /// <summary>
    /// Settles every Earned entry of an accepted record; all stages must be released first, and at
    /// least one entry must still be unsettled.
    /// </summary>
    public TaskAssignment SettleReward(string actorId, Guid assignmentId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(SettleReward), assignment, AssignmentStatus.Accepted);
        if (assignment.Entries.Count == 0 || assignment.Entries.Any(entry => entry.Status == RewardEntryStatus.Pending))
            throw new DomainValidationException("需要先发放全部奖励阶段才能结算。");
        if (!assignment.Entries.Any(entry => entry.Status == RewardEntryStatus.Earned))
            throw new DomainValidationException("这笔奖励已经结算过了。");

        var entries = assignment.Entries.Select(entry =>
            entry.Status == RewardEntryStatus.Earned
                ? entry with { Status = RewardEntryStatus.Settled, SettledAt = occurredAt }
                : entry).ToArray();
        _assignments[index] = assignment with { RewardEntries = entries };
        // The task reward counts as Settled only when no accepted record holds Pending or Earned
        // entries; otherwise it stays ReadyForSettlement.
        var hasOutstanding = _assignments
            .Where(item => item.Status == AssignmentStatus.Accepted)
            .SelectMany(item => item.Entries)
            .Any(entry => entry.Status is RewardEntryStatus.Pending or RewardEntryStatus.Earned);
        RewardStatus = hasOutstanding ? MilanorRewardStatus.ReadyForSettlement : MilanorRewardStatus.Settled;
        RecordEvent("RewardSettled", actorId, occurredAt, new Dictionary<string, string>
        {
            ["assignmentId"] = assignmentId.ToString("D"),
            ["settlementMode"] = "business_flow_only"
        });
        return _assignments[index];
    }

    /// <summary>
    /// Disputes can be raised only on a delivered record that is not yet accepted; the open dispute
    /// then makes RecalculateStatus set the task to Disputed.
    /// </summary>
    public DisputeCase OpenDispute(string actorId, Guid assignmentId, string reason, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(reason, nameof(reason));
        var index = FindAssignmentIndex(assignmentId);
        var assignment = _assignments[index];
        EnsureAssignmentStatus(nameof(OpenDispute), assignment, AssignmentStatus.Submitted, AssignmentStatus.PreChecked);

        var dispute = new DisputeCase(Guid.NewGuid(), actorId.Trim(), reason.Trim(), occurredAt, DisputeStatus.Open, AssignmentId: assignmentId);
        _disputes.Add(dispute);
        _assignments[index] = assignment with { Status = AssignmentStatus.Disputed, AcceptedAt = null };
        RecalculateStatus();
        RecordEvent("DisputeOpened", actorId, occurredAt, new Dictionary<string, string>
        {
            ["disputeId"] = dispute.Id.ToString("D"),
            ["assignmentId"] = assignmentId.ToString("D")
        });
        return dispute;
    }

    /// <summary>
    /// Adds a statement to an open dispute; it changes nothing except the event log.
    /// </summary>
    public void RespondToDispute(string actorId, string statement, DateTimeOffset occurredAt, Guid? disputeId = null)
    {
        EnsureActor(actorId);
        EnsureText(statement, nameof(statement));
        EnsureStatus(nameof(RespondToDispute), MilanorTaskStatus.Disputed);

        // Without an id, the call is refused when several disputes are open, so a response never
        // lands on an arbitrary one; with an id, the count is 0 or 1.
        var matchingOpenDisputes = _disputes.Count(item =>
            item.Status == DisputeStatus.Open
            && (!disputeId.HasValue || item.Id == disputeId.Value));
        if (disputeId is null && matchingOpenDisputes > 1)
            throw new DomainValidationException("存在多条争议，请指定本次回应的争议编号。");

        // Takes the most recent open dispute that matches the optional id.
        var openDispute = _disputes.FindLast(dispute =>
            dispute.Status == DisputeStatus.Open
            && (!disputeId.HasValue || dispute.Id == disputeId.Value))
            ?? throw new DomainValidationException("当前没有进行中的争议。");

        // 以争议自身绑定的接取条目为准。
        var assignment = openDispute.AssignmentId is { } id
            ? _assignments.FirstOrDefault(item => item.Id == id)
            : null;
        // The requester can always respond; a supplier can respond only to a dispute bound to
        // their own record.
        if (!string.Equals(actorId.Trim(), RequesterId, StringComparison.Ordinal)
            && (assignment is null || !string.Equals(actorId.Trim(), assignment.SupplierId, StringComparison.Ordinal)))
            throw new DomainValidationException("只有需求方或接取人可以回应争议。");
        RecordEvent("DisputeResponded", actorId, occurredAt, new Dictionary<string, string>
        {
            ["disputeId"] = openDispute.Id.ToString("D"),
            ["assignmentId"] = openDispute.AssignmentId?.ToString("D") ?? "",
            ["statement"] = statement.Trim()
        });
    }

    /// <summary>
    /// Closes one open dispute. When the dispute is bound to a record, acceptDelivery either
    /// accepts the record with rewards or sends it back to Claimed.
    /// </summary>
    public void ResolveDispute(string actorId, string resolution, bool acceptDelivery, DateTimeOffset occurredAt, Guid? disputeId = null)
    {
        EnsureActor(actorId);
        EnsureText(resolution, nameof(resolution));
        EnsureStatus(nameof(ResolveDispute), MilanorTaskStatus.Disputed);

        // Same ambiguity rule as RespondToDispute: when several disputes are open, an explicit id
        // is required.
        var matchingOpenDisputes = _disputes.Count(item =>
            item.Status == DisputeStatus.Open
            && (!disputeId.HasValue || item.Id == disputeId.Value));
        if (disputeId is null && matchingOpenDisputes > 1)
            throw new DomainValidationException("存在多条争议，请指定本次处理的争议编号。");

        var openIndex = _disputes.FindLastIndex(dispute =>
            dispute.Status == DisputeStatus.Open
            && (!disputeId.HasValue || dispute.Id == disputeId.Value));
        if (openIndex < 0)
            throw new DomainValidationException("当前没有进行中的争议。");

        var dispute = _disputes[openIndex];
        // The dispute is marked resolved before RecalculateStatus runs below, so the task leaves
        // Disputed once no other dispute is open.
        _disputes[openIndex] = dispute with
        {
            Status = DisputeStatus.Resolved,
            ResolvedBy = actorId.Trim(),
            Resolution = resolution.Trim(),
            AcceptedDelivery = acceptDelivery,
            ResolvedAt = occurredAt
        };

        if (dispute.AssignmentId is not null)
        {
            var index = FindAssignmentIndex(dispute.AssignmentId.Value);
            if (acceptDelivery)
            {
                // This acceptance does not call EnsureReviewedSubmission; the event still gets the
                // latest submission number through RecordEvent.
                AcceptAssignmentInternal(index, actorId, occurredAt, "AssignmentAccepted");
            }
            else
            {
                // Setting RespondedAt to now starts a new claim timeout, and
                // ExpireStaleAssignments then ignores any earlier rework due date.
                var assignment = _assignments[index];
                // 裁定验收不合格：条目回到“已接取”，等待重新交付或另行处理。
                _assignments[index] = assignment with
                {
                    Status = AssignmentStatus.Claimed,
                    AcceptedAt = null,
                    RespondedAt = occurredAt,
                    SubmittedAt = null
                };
                RecalculateStatus();
            }
        }
        else
        {
            // A dispute without a bound record only needs the status refreshed.
            RecalculateStatus();
        }

        RecordEvent("DisputeResolved", actorId, occurredAt, new Dictionary<string, string>
        {
            ["disputeId"] = dispute.Id.ToString("D"),
            ["acceptedDelivery"] = acceptDelivery.ToString()
        });
    }

    /// <summary>
    /// A task can be closed when Completed, or when InProgress with every active record accepted,
    /// which happens while slots remain open. Unsettled rewards block closing in both cases.
    /// </summary>
    public void Close(string actorId, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureStatus(nameof(Close), MilanorTaskStatus.Completed, MilanorTaskStatus.InProgress);
        if (RewardStatus == MilanorRewardStatus.ReadyForSettlement)
            throw new DomainValidationException("任务还有未结算的奖励，请先完成打款再关闭。");
        if (Status == MilanorTaskStatus.InProgress && !AllActiveAccepted)
            throw new InvalidTaskTransitionException(Status, nameof(Close), [MilanorTaskStatus.Completed]);

        Status = MilanorTaskStatus.Closed;
        RecordEvent("TaskClosed", actorId, occurredAt);
    }

    /// <summary>
    /// Only the requester can cancel, and only before completion; deliveries awaiting review or
    /// under dispute must be dealt with first.
    /// </summary>
    public void Cancel(string actorId, string reason, DateTimeOffset occurredAt)
    {
        EnsureActor(actorId);
        EnsureText(reason, nameof(reason));
        if (!string.Equals(actorId.Trim(), RequesterId, StringComparison.Ordinal))
            throw new DomainValidationException("只有需求方可以取消任务。");
        EnsureStatus(nameof(Cancel),
            MilanorTaskStatus.Published,
            MilanorTaskStatus.PendingReview,
            MilanorTaskStatus.Clarifying,
            MilanorTaskStatus.VersionConfirmed,
            MilanorTaskStatus.InProgress);
        if (_assignments.Any(item => item.Status is AssignmentStatus.Submitted or AssignmentStatus.PreChecked or AssignmentStatus.Disputed))
            throw new DomainValidationException("任务仍有已提交待验收或争议中的交付，请先处理这些接取单再取消剩余名额。");

        // Active records that are not accepted are cancelled; accepted records keep their status
        // and reward entries.
        for (var i = 0; i < _assignments.Count; i++)
        {
            var assignment = _assignments[i];
            if (assignment.IsActive && assignment.Status != AssignmentStatus.Accepted)
            {
                _assignments[i] = assignment with
                {
                    Status = AssignmentStatus.Cancelled,
                    ClosedAt = occurredAt,
                    OutcomeReason = reason.Trim()
                };
            }
        }

        Status = MilanorTaskStatus.Cancelled;
        // If accepted work still has pending or earned entries, a payout is owed and the reward
        // stays ReadyForSettlement; otherwise the reward is cancelled.
        RewardStatus = _assignments.SelectMany(item => item.Entries).Any(item =>
            item.Status is RewardEntryStatus.Earned or RewardEntryStatus.Pending)
            ? MilanorRewardStatus.ReadyForSettlement
            : MilanorRewardStatus.Cancelled;
        RecordEvent("TaskCancelled", actorId, occurredAt, new Dictionary<string, string>
        {
            ["reason"] = reason.Trim()
        });
    }

    /// <summary>
    /// The reward entries for an accepted record depend on the reward mode. Fixed and any other
    /// unlisted mode pay the task's RewardAmount as one earned entry with an empty stage key, or
    /// nothing when no amount was declared.
    /// </summary>
    private IReadOnlyList<AssignmentRewardEntry> BuildRewardEntries(TaskAssignment assignment, DateTimeOffset occurredAt)
    {
        var currency = RewardCurrency ?? "CNY";
        IReadOnlyList<AssignmentRewardEntry> entries = RewardRules.Mode switch
        {
            RewardMode.None => [],
            RewardMode.PerUnit => BuildUnitEntries(assignment, currency, occurredAt),
            RewardMode.Staged => BuildStageEntries(currency, occurredAt),
            _ => RewardAmount.HasValue
                ? [new AssignmentRewardEntry(Guid.NewGuid(), string.Empty, RewardAmount.Value, currency, RewardEntryStatus.Earned, occurredAt)]
                : []
        };
        // Every builder's result is checked against the budget cap before anything is stored.
        EnsureBudget(entries);
        return entries;
    }

    /// <summary>
    /// Applies the tier list to the record's quantity, treating a missing quantity as 0; a result
    /// of zero or less produces no entry rather than a zero entry.
    /// </summary>
    private IReadOnlyList<AssignmentRewardEntry> BuildUnitEntries(TaskAssignment assignment, string currency, DateTimeOffset occurredAt)
    {
        var quantity = assignment.Quantity ?? 0m;
        var amount = RewardPolicy.ComputeTieredAmount(RewardRules.TierList, quantity);
        if (amount <= 0m)
            return [];
        return [new AssignmentRewardEntry(Guid.NewGuid(), string.Empty, amount, currency, RewardEntryStatus.Earned, occurredAt)];
    }

    private IReadOnlyList<AssignmentRewardEntry> BuildStageEntries(string currency, DateTimeOffset occurredAt)
    {
        var entries = new List<AssignmentRewardEntry>();
        // Stages are built in Sequence order, so that order sets the entry order and decides which
        // entry ReleaseRewardStage finds first for a key.
        foreach (var stage in RewardRules.StageList.OrderBy(stage => stage.Sequence))
        {
            // Percent stages take a share of RewardAmount, rounded to two places with
            // decimal.Round's default to-even rule: 30 percent of 200 gives 60.00, and a percent
            // stage with no declared amount gives 0. Other amount types use the stage amount as
            // is.
            var amount = stage.AmountType == "percent"
                ? decimal.Round((RewardAmount ?? 0m) * stage.Amount / 100m, 2)
                : stage.Amount;
            // Stages triggered by delivery acceptance are earned immediately; all others start
            // Pending until ReleaseRewardStage.
            var status = stage.Trigger == RewardStageTrigger.DeliveryAccepted
                ? RewardEntryStatus.Earned
                : RewardEntryStatus.Pending;
            entries.Add(new AssignmentRewardEntry(Guid.NewGuid(), stage.Key, amount, currency, status, occurredAt));
        }
        return entries;
    }

    /// <summary>
    /// Only earned and settled entries count, both stored and requested; pending entries reserve no
    /// budget. Example: with a cap of 500 and 400 committed, a request of 150 gives 550 and throws,
    /// while a request of 100 gives exactly 500 and passes.
    /// </summary>
    private void EnsureBudget(IReadOnlyList<AssignmentRewardEntry> pendingEntries)
    {
        if (!RewardRules.BudgetCap.HasValue)
            return;
        var committed = _assignments
            .SelectMany(assignment => assignment.Entries)
            .Where(entry => entry.Status is RewardEntryStatus.Earned or RewardEntryStatus.Settled)
            .Sum(entry => entry.Amount);
        var requested = pendingEntries
            .Where(entry => entry.Status is RewardEntryStatus.Earned or RewardEntryStatus.Settled)
            .Sum(entry => entry.Amount);
        if (committed + requested > RewardRules.BudgetCap.Value)
            throw new DomainValidationException("这个任务的奖励预算已经超了。");
    }

    /// <summary>
    /// Both bounds are inclusive: a claim at exactly OpensAt or ClosesAt is allowed.
    /// </summary>
    private void EnsureClaimWindow(DateTimeOffset occurredAt)
    {
        if (ClaimRules.OpensAt is { } opensAt && occurredAt < opensAt)
            throw new DomainValidationException("这个任务还没开放接取。");
        if (ClaimRules.ClosesAt is { } closesAt && occurredAt > closesAt)
            throw new DomainValidationException("这个任务已经过了接取时间。");
    }

    /// <summary>
    /// Only records that are not rejected, withdrawn, expired or cancelled count, so a supplier
    /// whose earlier claim ended one of those ways may claim again; accepted records still count.
    /// </summary>
    private void EnsureRepeatPolicy(string supplierId, DateTimeOffset occurredAt)
    {
        var current = _assignments.Where(assignment =>
                assignment.Status is not (AssignmentStatus.Rejected or AssignmentStatus.Withdrawn or AssignmentStatus.Expired or AssignmentStatus.Cancelled))
            .ToArray();
        var ownAssignments = current.Where(assignment => string.Equals(assignment.SupplierId, supplierId, StringComparison.Ordinal))
            .ToArray();
        switch (ClaimRules.Repeat)
        {
            // In contests, Once means one live entry per person. This guarded case comes before
            // the plain Once case, which would otherwise match first.
            case RepeatPolicy.Once when ClaimRules.Mode == ClaimMode.Contest:
                if (ownAssignments.Length > 0)
                    throw new DomainValidationException("每人只能提交一份悬赏作品。");
                break;
            // Outside contests, Once allows a single live record across all suppliers.
            case RepeatPolicy.Once:
                if (current.Length > 0)
                    throw new DomainValidationException("这个任务只接受一个人接取。");
                break;
            // PerPersonOnce limits each supplier to one live record; any repeat value without a
            // case here passes unchecked.
            case RepeatPolicy.PerPersonOnce:
                if (ownAssignments.Length > 0)
                    throw new DomainValidationException("这个任务每人只能接取一次。");
                break;
        }
    }

    /// <summary>
    /// Uses FilledSlots, so capacity is counted by IsActive rather than by any one assignment
    /// status.
    /// </summary>
    private void EnsureCapacity()
    {
        if (FilledSlots >= ClaimRules.EffectiveSlotCapacity)
            throw new DomainValidationException("这个任务的名额已经满了。");
    }

    /// <summary>
    /// Derives the task status from disputes and assignments. States set only by explicit commands
    /// (review, clarification, closed, cancelled) are left untouched, and an open dispute takes
    /// precedence over everything else.
    /// </summary>
    private void RecalculateStatus()
    {
        if (Status is MilanorTaskStatus.PendingReview or MilanorTaskStatus.Clarifying or MilanorTaskStatus.Closed or MilanorTaskStatus.Cancelled)
            return;
        if (_disputes.Any(dispute => dispute.Status == DisputeStatus.Open))
        {
            Status = MilanorTaskStatus.Disputed;
            return;
        }

        var active = _assignments.Where(assignment => assignment.IsActive).ToArray();
        // With no active records the task falls back to VersionConfirmed, e.g. after its only
        // claim is released or expires.
        if (active.Length == 0)
        {
            Status = MilanorTaskStatus.VersionConfirmed;
            return;
        }

        // Completed needs every active record accepted and no open slots. With unlimited capacity,
        // OpenSlots stays int.MaxValue, so such a task stays InProgress and is ended through
        // Close.
        Status = active.All(assignment => assignment.Status == AssignmentStatus.Accepted) && OpenSlots <= 0
            ? MilanorTaskStatus.Completed
            : MilanorTaskStatus.InProgress;
    }

    /// <summary>
    /// Throws a domain error instead of returning -1, so callers can index the list directly.
    /// </summary>
    private int FindAssignmentIndex(Guid assignmentId)
    {
        var index = _assignments.FindIndex(assignment => assignment.Id == assignmentId);
        if (index < 0)
            throw new DomainValidationException("接取记录不存在。");
        return index;
    }

    /// <summary>
    /// Compares against the trimmed actor id that RecordEvent stored, using ordinal comparison.
    /// </summary>
    private bool HasEngagementConfirmation(Guid assignmentId, string actorId) =>
        _events.Any(item =>
            item.Name == "EngagementPartyConfirmed"
            && item.Data.TryGetValue("assignmentId", out var value)
            && value == assignmentId.ToString("D")
            && string.Equals(item.ActorId, actorId, StringComparison.Ordinal));

    private static void EnsureAssignmentStatus(
        string action,
        TaskAssignment assignment,
        params AssignmentStatus[] allowedStatuses)
    {
        if (!allowedStatuses.Contains(assignment.Status))
            throw new DomainValidationException("当前接取状态不支持这个操作。");
    }

    /// <summary>
    /// Throws InvalidTaskTransitionException with the current status, the action name and the
    /// allowed statuses.
    /// </summary>
    private void EnsureStatus(string action, params MilanorTaskStatus[] allowedStatuses)
    {
        if (!allowedStatuses.Contains(Status))
            throw new InvalidTaskTransitionException(Status, action, allowedStatuses);
    }

    /// <summary>
    /// Copies the caller's data, so later changes to the passed dictionary do not alter the stored
    /// event.
    /// </summary>
    private void RecordEvent(
        string name,
        string actorId,
        DateTimeOffset occurredAt,
        IReadOnlyDictionary<string, string>? data = null)
    {
        var metadata = data is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(data);
        // Every event tied to an assignment is stamped with the number of confirmed versions at
        // that moment, which GetAssignmentTaskVersion reads back.
        if (metadata.ContainsKey("assignmentId"))
        {
            metadata["taskVersion"] = _versions.Count.ToString();
            // Acceptance and win events also record that assignment's latest submission number,
            // which GetAcceptedSubmissionNumber reads back.
            if (name is "AssignmentAccepted" or "AssignmentWon")
            {
                var accepted = _submissions.LastOrDefault(item => item.AssignmentId?.ToString("D") == metadata["assignmentId"]);
                if (accepted is not null) metadata["submission"] = accepted.Number.ToString();
            }
        }
        _events.Add(new TaskEvent(name, actorId.Trim(), occurredAt, metadata));
    }

    /// <summary>
    /// The 256-character limit applies to the untrimmed value.
    /// </summary>
    private static void EnsureActor(string actorId)
    {
        EnsureText(actorId, nameof(actorId));
        if (actorId.Length > 256)
            throw new DomainValidationException("用户 id 不能超过 256 个字符。");
    }

    /// <summary>
    /// Null, empty and whitespace-only values are rejected; the length limit counts UTF-16
    /// characters.
    /// </summary>
    private static void EnsureText(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DomainValidationException($"{parameterName} is required.");

        if (value.Length > 100_000)
            throw new DomainValidationException($"{parameterName} is limited to 100000 characters.");
    }

    /// <summary>
    /// A missing type key falls back to "generic"; other keys are trimmed and lower-cased, e.g. "
    /// Survey " becomes "survey".
    /// </summary>
    private static string NormalizeTaskTypeKey(string? taskTypeKey) =>
        string.IsNullOrWhiteSpace(taskTypeKey) ? "generic" : taskTypeKey.Trim().ToLowerInvariant();

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Only trims and bounds the text without parsing it, so any non-blank string is stored as is;
    /// blank input becomes "{}".
    /// </summary>
    private static string NormalizeJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "{}";
        var normalized = json.Trim();
        if (normalized.Length > 200_000)
            throw new DomainValidationException("任务的 JSON 字段不能超过 200000 个字符。");
        return normalized;
    }

    /// <summary>
    /// No amount means no reward and a null currency.
    /// </summary>
    private static (decimal? amount, string? currency) NormalizeReward(decimal? rewardAmount, string rewardCurrency)
    {
        if (!rewardAmount.HasValue)
            return (null, null);

        if (rewardAmount.Value <= 0m || rewardAmount.Value > 999_999_999.99m)
            throw new DomainValidationException("奖励金额需要大于 0 且不超过 999999999.99。");

        // A blank currency defaults to CNY; other values are trimmed and upper-cased first, so
        // "cny" passes.
        var currency = string.IsNullOrWhiteSpace(rewardCurrency)
            ? "CNY"
            : rewardCurrency.Trim().ToUpperInvariant();

        if (currency != "CNY")
            throw new DomainValidationException("任务奖励仅支持人民币（CNY）。");

        // Rounded to cents with to-even rounding, e.g. 12.345 becomes 12.34 and 12.355 becomes
        // 12.36.
        return (decimal.Round(rewardAmount.Value, 2), currency);
    }
}
