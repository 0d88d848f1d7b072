/*
 * Coordinates the task lifecycle around the MilanorTask domain object. Each operation resolves the
 * acting user, runs its work through the operation executor along with a request hash, authorizes
 * against the loaded task, applies one domain method, saves, then writes an audit record and an
 * outbox event before mapping the task to a response. Most changes share the MutateAsync pipeline,
 * whose optional hooks validate artifacts before the change and move money through the balance
 * service after the save. Escrow is debited at creation and refunded on close, cancel or rejected
 * review, and supplier rewards are credited at settlement. Platform rewards are requested after
 * the executor returns, and candidate listings go through MapPublic, which strips assignment,
 * version, submission, dispute and event details.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>协调领域规则、制品校验、接取规则、审计与事件写入的服务。</summary>
public sealed class TaskService(
    ITaskRepository repository,
    IMilanorAuthorization authorization,
    IOperationExecutor operationExecutor,
    IAuditWriter auditWriter,
    IOutboxWriter outboxWriter,
    TimeProvider timeProvider,
    IActorDirectory? actorDirectory = null,
    IBalanceService? balanceService = null,
    IPlatformRewardService? platformRewardService = null,
    IDeliveryArtifactValidator? artifactValidator = null,
    ITaskTemplateService? templates = null) : ITaskService
{
    /// <summary>创建只允许允许-全部授权与内存提交的测试服务，不能用于生产注册。</summary>
    public TaskService(ITaskRepository repository, TimeProvider timeProvider)
        : this(
            repository,
            new AllowAllAuthorization(),
            new ImmediateOperationExecutor(),
            new NoopAuditWriter(),
            new NoopOutboxWriter(),
            timeProvider)
    {
    }

    /// <summary>
    /// Creates a task and, on request, moves it straight to a confirmed version or into pending
    /// review. The escrow debit, save, audit and outbox writes all happen inside one executor call.
    /// The publish reward is requested only after that call returns a response.
    /// </summary>
    public async Task<TaskResponse> CreateAsync(
        CreateTaskRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        // ResolveActor trims the requester id and, when a context is present, rejects any id that
        // differs from the context actor. The same trimmed id is then used for authorization,
        // escrow and audit.
        var actorId = ResolveActor(request.RequesterId, context);
        var response = await operationExecutor.ExecuteAsync(
            "CreateTask",
            actorId,
            RequestHasher.Compute(request),
            context,
            async operationCancellationToken =>
            {
                // Authorization runs with a null task here because the task has not been built
                // yet; the later checks pass the new task.
                await authorization.EnsureAsync(actorId, MilanorAction.CreateTask, null, operationCancellationToken);
                // One timestamp is captured and reused for creation, clarification and version
                // confirmation, so all of these steps record the same instant.
                var now = timeProvider.GetUtcNow();
                // The task id is generated inside the delegate, while the request hash above is
                // computed from the request alone, so the generated id plays no part in the hash.
                var task = MilanorTask.Create(
                    Guid.NewGuid(),
                    request.RequesterId,
                    request.Title,
                    request.Description,
                    now,
                    request.RewardAmount,
                    request.RewardCurrency,
                    request.TaskTypeKey,
                    request.TaskTemplateVersionId,
                    request.RequirementsJson,
                    request.DeliverySpecJson,
                    ToDomain(request.ClaimPolicy),
                    request.RewardPolicy is null ? null : ToDomain(request.RewardPolicy));
                // AutoPublish performs two transitions that would otherwise be separate calls,
                // authorizing each against the task before calling the domain method. The
                // confirmed version repeats the request's type key, template version and JSON
                // fields.
                if (request.AutoPublish)
                {
                    await authorization.EnsureAsync(actorId, MilanorAction.StartClarification, task, operationCancellationToken);
                    task.StartClarification(actorId, now);
                    await authorization.EnsureAsync(actorId, MilanorAction.ConfirmVersion, task, operationCancellationToken);
                    task.ConfirmVersion(actorId, request.Title, request.Description, now,
                        request.TaskTypeKey, request.TaskTemplateVersionId,
                        request.RequirementsJson, request.DeliverySpecJson);
                }
                // This branch confirms a version from the task's current title and description,
                // then moves the task into pending review.
                if (request.RequirePlatformReview)
                {
                    task.StartClarification(actorId, now);
                    task.ConfirmVersion(actorId, task.Title, task.Description, now);
                    task.MoveToPendingReview(actorId, now);
                }
                // Example: a reward of 20 with 5 effective slots and no budget cap gives an escrow
                // of 100. With a budget cap of 50 set, the escrow is 50 regardless of the slots.
                var escrowAmount = CalculateEscrow(task);
                var escrowDebited = false;
                // The debit happens before the task is saved, and escrowDebited records whether a
                // refund is owed if the save throws. Without a balance service, or with a zero
                // escrow, no money moves.
                if (escrowAmount > 0 && balanceService is not null)
                {
                    await balanceService.DebitAsync(actorId, escrowAmount, "escrow", task.Id,
                        $"任务托管：{task.Title}", operationCancellationToken);
                    escrowDebited = true;
                }
                try
                {
                    await repository.AddAsync(task, operationCancellationToken);
                }
                catch
                {
                    // If AddAsync throws, the same amount is credited back to the requester under
                    // escrow_refund before the exception continues, so the earlier debit is
                    // reversed.
                    if (escrowDebited)
                    {
                        await balanceService!.CreditAsync(actorId, escrowAmount, "escrow_refund", task.Id,
                            "任务创建失败，退回托管金", operationCancellationToken);
                    }
                    // A bare throw keeps the original exception and its stack trace for the
                    // executor and the caller.
                    throw;
                }
                // The audit metadata records the reward and claim settings as strings. Missing
                // values become empty strings, amounts use two decimals, and the template id uses
                // the hyphenated D format.
                await WriteAuditAsync("TaskCreated", actorId, task.Id, context, operationCancellationToken, new Dictionary<string, string>
                {
                    ["rewardAmount"] = task.RewardAmount?.ToString("0.00") ?? "",
                    ["rewardCurrency"] = task.RewardCurrency ?? "",
                    ["rewardStatus"] = task.RewardStatus.ToString(),
                    ["rewardMode"] = task.RewardRules.Mode.ToString(),
                    ["claimMode"] = task.ClaimRules.Mode.ToString(),
                    ["repeatPolicy"] = task.ClaimRules.Repeat.ToString(),
                    ["slotCapacity"] = task.ClaimRules.SlotCapacity?.ToString() ?? "",
                    ["autoPublished"] = request.AutoPublish.ToString(),
                    ["taskTypeKey"] = task.TaskTypeKey,
                    ["templateVersionId"] = task.TaskTemplateVersionId?.ToString("D") ?? "",
                    ["settlementMode"] = "business_flow_only"
                });
                // The outbox payload is built from the task after any auto-publish or review
                // transition, so it carries the resulting status.
                await WriteOutboxAsync("TaskCreated", actorId, task, context, operationCancellationToken);
                if (request.AutoPublish)
                {
                    // A second audit and outbox pair marks the auto-publish and records the status
                    // the task reached.
                    await WriteAuditAsync("TaskAutoPublished", actorId, task.Id, context, operationCancellationToken,
                        new Dictionary<string, string>
                        {
                            ["status"] = task.Status.ToString(),
                            ["reason"] = "business_agent_approved"
                        });
                    await WriteOutboxAsync("TaskAutoPublished", actorId, task, context, operationCancellationToken);
                }
                // The executor hands this mapped response back, and GrantPublishRewardAsync
                // inspects it rather than the domain task.
                return Map(task);
            },
            cancellationToken);
        // The publish reward is requested after the executor finishes, outside the work it wraps.
        await GrantPublishRewardAsync(response, cancellationToken);
        return response;
    }

    /// <summary>
    /// Returns the full task view. When there is no context, the requester id is used as the actor
    /// for the ViewTask check.
    /// </summary>
    public async Task<TaskResponse> GetAsync(Guid taskId, CancellationToken cancellationToken, OperationContext? context = null)
    {
        var task = await LoadAsync(taskId, cancellationToken);
        await authorization.EnsureAsync(context?.ActorId ?? task.RequesterId, MilanorAction.ViewTask, task, cancellationToken);
        var response = Map(task);
        // A task with no versions skips the template lookup entirely.
        if (response.Versions.Count == 0)
        {
            return response;
        }
        // One template is resolved from the task's own template version and type key, and then
        // reused for every version.
        var template = await TaskFieldProjection.FindTemplateAsync(templates, task.TaskTemplateVersionId, task.TaskTypeKey, cancellationToken);
        return response with
        {
            Versions = response.Versions.Select(version => version with
            {
                ModelRequirementsJson = string.Equals(version.TaskTypeKey, task.TaskTypeKey, StringComparison.OrdinalIgnoreCase)
                    ? TaskFieldProjection.TryProjectRequirements(
                        version.RequirementsJson, task.TaskTemplateVersionId,
                        version.TaskTypeKey, template, false)
                    : null
            }).ToArray()
        };
    }

    /// <summary>只投影已发布、仍有余量的需求，绝不返回争议、制品或历史事件正文。</summary>
    public async Task<TaskResponse> GetCandidateAsync(Guid taskId, CancellationToken cancellationToken, OperationContext context)
    {
        // Serves the claim-candidate view, which also persists any assignment expiry it triggers.
        var task = await LoadAsync(taskId, cancellationToken);
        // Stale assignments are expired first and saved only when at least one actually expired,
        // so the open-for-claim check below runs on the expired state.
        if (task.ExpireStaleAssignments(timeProvider.GetUtcNow()).Count > 0)
        {
            await repository.SaveAsync(task, cancellationToken);
        }
        // The caller must hold the ClaimTask right, not just ViewTask, to read a candidate.
        await authorization.EnsureAsync(context.ActorId, MilanorAction.ClaimTask, task, cancellationToken);
        // A second clock read is taken here, so the expiry step and the open check can use
        // slightly different instants.
        if (!task.IsOpenForClaim(timeProvider.GetUtcNow()))
        {
            throw new DomainValidationException("只有开放中且还有名额的任务可以接取。");
        }
        var template = await TaskFieldProjection.FindTemplateAsync(templates, task.TaskTemplateVersionId, task.TaskTypeKey, cancellationToken);
        // Map builds the full response, and MapPublic then blanks the private collections and
        // swaps the requirements for their public projection.
        return MapPublic(Map(task), template);
    }

    public async Task<TaskResponse> GetSupplierTaskAsync(Guid taskId, CancellationToken cancellationToken, OperationContext context)
    {
        var task = await LoadAsync(taskId, cancellationToken);
        await authorization.EnsureAsync(context.ActorId, MilanorAction.ViewTask, task, cancellationToken);
        // Besides the ViewTask check, the caller must be the supplier on at least one assignment,
        // matched ordinally and case-sensitively. The full mapped task is returned, including
        // every assignment.
        if (!task.Assignments.Any(assignment =>
            string.Equals(assignment.SupplierId, context.ActorId, StringComparison.Ordinal)))
        {
            throw new ForbiddenOperationException(context.ActorId, MilanorAction.ViewTask);
        }
        return Map(task);
    }

    public Task<TaskResponse> StartClarificationAsync(
        Guid taskId,
        StartClarificationRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        // A thin delegation to MutateAsync; the domain decides which states may start
        // clarification.
        return MutateAsync(
            taskId,
            request.ActorId,
            MilanorAction.StartClarification,
            "StartClarification",
            request,
            context,
            (task, now) => task.StartClarification(request.ActorId, now),
            cancellationToken);
    }

    public async Task<TaskResponse> ConfirmVersionAsync(
        Guid taskId,
        ConfirmVersionRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        // After confirmation the publish reward is attempted, since confirming a version can be
        // the step that makes a task qualify.
        var response = await MutateAsync(
            taskId,
            request.ActorId,
            MilanorAction.ConfirmVersion,
            "ConfirmVersion",
            request,
            context,
            (task, now) => task.ConfirmVersion(request.ActorId, request.Title, request.Description, now),
            cancellationToken);
        await GrantPublishRewardAsync(response, cancellationToken);
        return response;
    }

    /// <summary>
    /// Grants the publish reward only when a reward service exists, the status is VersionConfirmed,
    /// InProgress or Completed, and the content thresholds below pass. The requester named in the
    /// response receives it.
    /// </summary>
    private async Task GrantPublishRewardAsync(TaskResponse task, CancellationToken cancellationToken)
    {
        if (platformRewardService is null)
        {
            return;
        }
        if (task.Status is not ("VersionConfirmed" or "InProgress" or "Completed"))
        {
            return;
        }
        // A null title or description counts as length 0, and a null reward fails the not > 0m
        // pattern. Example: the title "  ab " trims to length 2 and gets no reward.
        if ((task.Title?.Trim().Length ?? 0) < 4
            || (task.Description?.Trim().Length ?? 0) < 10
            || task.RewardAmount is not > 0m)
        {
            return;
        }
        await platformRewardService.GrantAsync(
            PlatformRewardEventType.PublishTask, task.RequesterId, task.Id,
            cancellationToken);
    }

    /// <summary>
    /// The expected revision is checked by MutateAsync against task.Version before any change, and
    /// a mismatch throws ConcurrencyConflictException.
    /// </summary>
    public Task<TaskResponse> UpdateAsync(Guid taskId, UpdateTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.UpdateTask, "UpdateTask", request, context,
            (task, now) => task.UpdateDetails(request.ActorId, request.Title, request.Description, now),
            cancellationToken, expectedRevision: request.ExpectedRevision);

    public async Task<TaskResponse> AssignSupplierAsync(Guid taskId, AssignSupplierRequest request, CancellationToken cancellationToken, OperationContext? context = null)
    {
        // These checks apply only when an actor directory is configured. The supplier id must then
        // be non-blank and resolve to an active actor; without a directory only the domain rules
        // apply.
        if (actorDirectory is not null)
        {
            if (string.IsNullOrWhiteSpace(request.SupplierId))
            {
                throw new DomainValidationException("请选择接取人。");
            }
            // The lookup uses the trimmed id, but the domain call below receives
            // request.SupplierId exactly as given.
            var supplier = await actorDirectory.GetAsync(request.SupplierId.Trim(), cancellationToken);
            if (supplier is null || !supplier.IsActive)
            {
                throw new DomainValidationException($"接取人「{request.SupplierId}」不存在或已停用。");
            }
        }
        return await MutateAsync(taskId, request.ActorId, MilanorAction.AssignSupplier, "AssignSupplier", request, context,
            (task, now) => task.AssignSupplier(request.ActorId, request.SupplierId, now), cancellationToken);
    }

    /// <summary>
    /// Moving a task to pending review is authorized as ConfirmVersion, and the hash input is an
    /// anonymous object holding only the actor id.
    /// </summary>
    public Task<TaskResponse> MarkPendingReviewAsync(Guid taskId, string actorId, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, actorId, MilanorAction.ConfirmVersion, "MarkPendingReview", new { actorId }, context,
            (task, now) => task.MoveToPendingReview(actorId, now), cancellationToken);

    /// <summary>
    /// Both approval and rejection of pending review require the ReviewTask right.
    /// </summary>
    public Task<TaskResponse> ApprovePendingReviewAsync(Guid taskId, string actorId, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, actorId, MilanorAction.ReviewTask, "ApprovePendingReview", new { actorId }, context,
            (task, now) => task.ApprovePendingReview(actorId, now), cancellationToken);

    /// <summary>
    /// Rejection also runs RefundUnallocatedEscrowAsync after the save, and the reason is part of
    /// the hashed input.
    /// </summary>
    public Task<TaskResponse> RejectPendingReviewAsync(Guid taskId, string actorId, string reason, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, actorId, MilanorAction.ReviewTask, "RejectPendingReview", new { actorId, reason }, context,
            (task, now) => task.RejectPendingReview(actorId, reason, now), cancellationToken, afterMutation: RefundUnallocatedEscrowAsync);

    /// <summary>
    /// Claiming goes through RequestAssignment with no note or quantity. After the executor
    /// returns, a claim reward is granted to the claimant.
    /// </summary>
    public async Task<TaskResponse> ClaimAsync(
        Guid taskId,
        ClaimTaskRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        var response = await MutateAsync(
            taskId,
            request.ActorId,
            MilanorAction.ClaimTask,
            "ClaimTask",
            request,
            context,
            (task, now) => task.RequestAssignment(request.ActorId, now),
            cancellationToken);
        if (platformRewardService is not null)
        {
            await platformRewardService.GrantAsync(PlatformRewardEventType.ClaimTask, request.ActorId, taskId, cancellationToken);
        }
        return response;
    }

    /// <summary>
    /// Calls the same domain method as ClaimAsync but passes a note and a quantity. It grants no
    /// platform reward and is recorded under its own operation name.
    /// </summary>
    public Task<TaskResponse> RequestAssignmentAsync(Guid taskId, RequestAssignmentRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ClaimTask, "RequestAssignment", request, context,
            (task, now) => task.RequestAssignment(request.ActorId, now, request.Note, request.Quantity), cancellationToken);

    /// <summary>中文是 Requester 确认供给的权威语义；只写业务事件，不碰钱包。</summary>
    public Task<TaskResponse> ConfirmEngagementAsync(Guid taskId, ConfirmEngagementRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ConfirmEngagement, "ConfirmEngagement", request, context,
            (task, now) => task.ConfirmEngagement(request.ActorId, request.AssignmentId, now, request.Note),
            cancellationToken, expectedRevision: request.ExpectedRevision);

    /// <summary>
    /// Assignment-level operations hash taskId, assignmentId and the request together, because the
    /// assignment id is a separate parameter and not part of the request.
    /// </summary>
    public Task<TaskResponse> ApproveAssignmentAsync(Guid taskId, Guid assignmentId, ApproveAssignmentRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ManageAssignments, "ApproveAssignment", request, context,
            (task, now) => task.ApproveAssignment(request.ActorId, assignmentId, now), cancellationToken,
            requestHash: RequestHasher.Compute(new { taskId, assignmentId, request }));

    /// <summary>
    /// Rejecting an assignment passes its reason to the domain and hashes the same three values.
    /// </summary>
    public Task<TaskResponse> RejectAssignmentAsync(Guid taskId, Guid assignmentId, RejectAssignmentRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ManageAssignments, "RejectAssignment", request, context,
            (task, now) => task.RejectAssignment(request.ActorId, assignmentId, request.Reason, now), cancellationToken,
            requestHash: RequestHasher.Compute(new { taskId, assignmentId, request }));

    /// <summary>
    /// Releasing an assignment requires the ReleaseAssignment right rather than ManageAssignments.
    /// </summary>
    public Task<TaskResponse> ReleaseAssignmentAsync(
        Guid taskId,
        Guid assignmentId,
        ReleaseAssignmentRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ReleaseAssignment, "ReleaseAssignment", request, context,
            (task, now) => task.ReleaseAssignment(request.ActorId, assignmentId, request.Reason, now), cancellationToken,
            requestHash: RequestHasher.Compute(new { taskId, assignmentId, request }));

    /// <summary>
    /// Picking a winner is a ManageAssignments operation on one assignment.
    /// </summary>
    public Task<TaskResponse> PickWinnerAsync(Guid taskId, Guid assignmentId, PickWinnerRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ManageAssignments, "PickWinner", request, context,
            (task, now) => task.PickWinner(request.ActorId, assignmentId, now), cancellationToken,
            requestHash: RequestHasher.Compute(new { taskId, assignmentId, request }));

    /// <summary>释放一个已接取需求中的奖励阶段；实际入账随后由校验与结算流程处理。</summary>
    public Task<TaskResponse> ReleaseRewardStageAsync(Guid taskId, Guid assignmentId, string stageKey, ReleaseRewardStageRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ManageAssignments, "ReleaseRewardStage", request, context,
            (task, now) => task.ReleaseRewardStage(request.ActorId, assignmentId, stageKey, now), cancellationToken,
            requestHash: RequestHasher.Compute(new { taskId, assignmentId, stageKey, request }));

    /// <summary>
    /// Settles one assignment and credits the supplier only for entries that moved from Earned to
    /// Settled in this call. The mutation writes newlySettledAmount and supplierId into captured
    /// locals, which the afterMutation hook reads after the save.
    /// </summary>
    public async Task<TaskResponse> SettleRewardAsync(Guid taskId, SettleRewardRequest request, CancellationToken cancellationToken, OperationContext? context = null)
    {
        decimal newlySettledAmount = 0m;
        string? supplierId = null;
        return await MutateAsync(taskId, request.ActorId, MilanorAction.SettleReward, "SettleReward", request, context,
            (task, now) =>
            {
                // The assignment must exist. SingleOrDefault would also throw if two assignments
                // shared the id.
                var assignment = task.Assignments.SingleOrDefault(item => item.Id == request.AssignmentId)
                    ?? throw new DomainValidationException("找不到这条接取记录。");
                // Ids of entries that are Earned before settlement are captured, so entries
                // already Settled earlier are not paid again.
                var earnedIds = assignment.Entries
                    .Where(entry => entry.Status == RewardEntryStatus.Earned)
                    .Select(entry => entry.Id)
                    .ToHashSet();
                var settled = task.SettleReward(request.ActorId, request.AssignmentId, now);
                // Example: entries of 30 Earned, 20 Earned and 10 already Settled put the first
                // two in earnedIds. If both settle, newlySettledAmount is 50 and the older 10 is
                // excluded.
                newlySettledAmount = settled.Entries
                    .Where(entry => entry.Status == RewardEntryStatus.Settled && earnedIds.Contains(entry.Id))
                    .Sum(entry => entry.Amount);
                supplierId = settled.SupplierId;
            }, cancellationToken, afterMutation: async (task, operationCancellationToken) =>
            {
                // No credit happens without a balance service, without a positive new amount, or
                // without a supplier id.
                if (balanceService is not null && newlySettledAmount > 0 && supplierId is not null)
                {
                    // A task with no currency or with CNY is credited directly.
                    if (task.RewardCurrency is null or "CNY")
                    {
                        await balanceService.CreditAsync(supplierId, newlySettledAmount, "reward",
                            task.Id, $"任务奖励：{task.Title}", operationCancellationToken);
                    }
                    else
                    {
                        // Other currencies first compare the escrow balance with the total of all
                        // Settled entries across every assignment, including the ones settled in
                        // this call. Example: escrow 80, earlier settlements 40 and new
                        // settlements 50 give a total of 90, which throws instead of crediting.
                        var settledTotal = task.Assignments
                            .SelectMany(item => item.Entries)
                            .Where(item => item.Status == RewardEntryStatus.Settled)
                            .Sum(item => item.Amount);
                        var escrow = await balanceService.GetEscrowBalanceAsync(task.Id, operationCancellationToken);
                        if (escrow < settledTotal)
                        {
                            throw new DomainValidationException("历史非人民币任务的托管余额不足，请先核对原账。");
                        }
                        await balanceService.CreditAsync(supplierId, newlySettledAmount, "reward",
                            task.Id, $"任务奖励：{task.Title}", operationCancellationToken);
                    }
                }
            });
    }

    public async Task<IReadOnlyList<TaskResponse>> ListMineAsync(
        CancellationToken cancellationToken,
        OperationContext context)
    {
        // Uses ListAsync with its default arguments and then filters in memory. The requester
        // match uses ==, which is ordinal for strings.
        var tasks = await repository.ListAsync(cancellationToken: cancellationToken);
        var visibleTasks = tasks.Where(task =>
            task.RequesterId == context.ActorId
            || task.Assignments.Any(assignment =>
                string.Equals(assignment.SupplierId, context.ActorId, StringComparison.Ordinal))).ToArray();
        // Each visible task is authorized in turn, and a single refusal throws, failing the whole
        // list rather than filtering that task out.
        foreach (var task in visibleTasks)
        {
            await authorization.EnsureAsync(context.ActorId, MilanorAction.ViewTask, task, cancellationToken);
        }
        // Tasks are ordered by PublishedAt, newest first.
        return visibleTasks
            .OrderByDescending(task => task.PublishedAt)
            .Select(Map)
            .ToArray();
    }

    /// <summary>列出任何已认证用户都可以申请的开放需求。</summary>
    public async Task<IReadOnlyList<TaskResponse>> ListAvailableAsync(
        CancellationToken cancellationToken,
        OperationContext context)
    {
        // Authorization is checked once with no task, before any task is loaded.
        await authorization.EnsureAsync(context.ActorId, MilanorAction.ClaimTask, null, cancellationToken);

        var now = timeProvider.GetUtcNow();
        // The search returns at most 200 tasks and excludes the caller's own tasks, so tasks
        // beyond that page are not considered.
        var tasks = await repository.SearchAsync(new TaskSearchCriteria(
            TaskTypeKey: null!,
            PageSize: 200,
            ExcludeRequesterId: context.ActorId), cancellationToken);
        foreach (var task in tasks)
        {
            // Each returned task has its stale assignments expired and is saved only when
            // something changed, so the open filter below works on current slots.
            if (task.ExpireStaleAssignments(now).Count > 0)
            {
                await repository.SaveAsync(task, cancellationToken);
            }
        }
        // Template versions are fetched in one batch for the distinct non-null ids. Without a
        // template service, FindTemplate looks in an empty dictionary.
        var templateVersionIds = tasks.Select(task => task.TaskTemplateVersionId)
            .OfType<Guid>().Distinct().ToArray();
        IReadOnlyDictionary<Guid, TaskTemplateResponse> versions = templates is null
            ? new Dictionary<Guid, TaskTemplateResponse>()
            : await templates.GetPublishedVersionsAsync(templateVersionIds, cancellationToken);
        // Filtering, ordering and public mapping all happen after expiry and use the same instant
        // captured above.
        return tasks
            .Where(task => task.IsOpenForClaim(now))
            .OrderByDescending(task => task.PublishedAt)
            .Select(task => MapPublic(Map(task), TaskFieldProjection.FindTemplate(
                versions, task.TaskTemplateVersionId, task.TaskTypeKey)))
            .ToArray();
    }

    public Task<TaskResponse> SubmitDeliveryAsync(Guid taskId, SubmitDeliveryRequest request, CancellationToken cancellationToken, OperationContext? context = null)
    {
        // A null artifact list becomes empty. Both lambdas capture this local, so the validated
        // list replaces it before the mutation reads it.
        var artifacts = request.Artifacts ?? [];
        return MutateAsync(taskId, request.ActorId, MilanorAction.SubmitDelivery, "SubmitDelivery", request, context,
            (task, now) =>
            {
                // This revision check runs inside the mutation, after the beforeMutation
                // validator, rather than through MutateAsync's expectedRevision parameter.
                if (request.ExpectedRevision is { } revision && task.Version != revision)
                {
                    throw new ConcurrencyConflictException(task.Id);
                }
                // Artifacts are built with an empty id and submission number 0, missing metadata
                // becomes "{}", and the submitter and time come from the request actor and the
                // mutation instant.
                task.SubmitDelivery(request.ActorId, request.AssignmentId, request.Content, now,
                    artifacts.Select(artifact => new DeliveryArtifact(Guid.Empty, 0,
                        artifact.Kind, artifact.Name, artifact.Uri,
                        artifact.Content, artifact.MetadataJson ?? "{}", request.ActorId, now)),
                    request.Quantity);
            }, cancellationToken, beforeMutation: async ct =>
            {
                // Validation runs only when a validator exists and there is at least one artifact.
                // It runs after authorization and stale-assignment expiry but before any domain
                // change.
                if (artifactValidator is not null && artifacts.Count > 0)
                {
                    artifacts = await artifactValidator.ValidateAsync(
                        taskId, request.AssignmentId, request.ActorId, artifacts, ct);
                }
            });
    }

    /// <summary>
    /// Precheck passes the notes for the named assignment's delivery to the domain.
    /// </summary>
    public Task<TaskResponse> PrecheckAsync(Guid taskId, PrecheckTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.PrecheckDelivery, "PrecheckDelivery", request, context,
            (task, now) => task.PassPrecheck(request.ActorId, request.AssignmentId, request.Notes, now), cancellationToken);

    public async Task<TaskResponse> AcceptAsync(
        Guid taskId,
        AcceptTaskRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
    {
        var response = await MutateAsync(
            taskId,
            request.ActorId,
            MilanorAction.AcceptTask,
            "AcceptTask",
            request,
            context,
            (task, now) =>
            {
                // Acceptance needs a positive submission number and a positive expected revision.
                // Because of this check, the revision pattern below always has a value and is
                // compared with task.Version.
                if (request.SubmissionNumber is not > 0 || request.ExpectedRevision is not > 0)
                {
                    throw new DomainValidationException("验收必须绑定已审阅的交付编号和任务版本。");
                }
                if (request.ExpectedRevision is { } revision && task.Version != revision)
                {
                    throw new ConcurrencyConflictException(task.Id);
                }
                task.Accept(request.ActorId, request.AssignmentId, now, request.SubmissionNumber);
            },
            cancellationToken);
        if (platformRewardService is not null)
        {
            // The completion reward goes to the assignment's supplier as read from the mapped
            // response. Nothing is granted if the assignment is absent from the response or its
            // supplier is blank.
            var assignment = response.Assignments?.FirstOrDefault(item => item.Id == request.AssignmentId);
            if (assignment is not null && !string.IsNullOrWhiteSpace(assignment.SupplierId))
            {
                await platformRewardService.GrantAsync(PlatformRewardEventType.CompleteTask, assignment.SupplierId, taskId, cancellationToken);
            }
        }
        return response;
    }

    public Task<TaskResponse> RequestReworkAsync(
        Guid taskId,
        RequestReworkRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.AcceptTask,
            "RequestRework", request, context, (task, now) =>
        {
            // Unlike the optional revision checks elsewhere, this comparison runs unconditionally
            // before rework is requested.
            if (task.Version != request.ExpectedRevision)
            {
                throw new ConcurrencyConflictException(task.Id);
            }
            // Rework names the submission being sent back and passes the request's due date to the
            // domain.
            task.RequestRework(request.ActorId, request.AssignmentId, request.SubmissionNumber,
                request.Reason, now, request.DueAt);
        }, cancellationToken);

    /// <summary>
    /// Opening a dispute ties it to an assignment and a reason.
    /// </summary>
    public Task<TaskResponse> OpenDisputeAsync(Guid taskId, OpenDisputeRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.OpenDispute, "OpenDispute", request, context,
            (task, now) => task.OpenDispute(request.ActorId, request.AssignmentId, request.Reason, now), cancellationToken);

    public Task<TaskResponse> RespondToDisputeAsync(Guid taskId, RespondToDisputeRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.RespondDispute, "RespondToDispute", request, context,
            (task, now) =>
            {
                // Responding needs an explicit dispute id, and a null one is rejected before the
                // domain call.
                if (request.DisputeId is null)
                {
                    throw new DomainValidationException("请指定本次回应的争议编号。");
                }
                task.RespondToDispute(request.ActorId, request.Statement, now, request.DisputeId);
            }, cancellationToken);

    public Task<TaskResponse> ResolveDisputeAsync(Guid taskId, ResolveDisputeRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.ResolveDispute, "ResolveDispute", request, context,
            (task, now) =>
            {
                // Resolving also needs an explicit dispute id. AcceptDelivery is passed to the
                // domain with the resolution.
                if (request.DisputeId is null)
                {
                    throw new DomainValidationException("请指定本次裁决的争议编号。");
                }
                task.ResolveDispute(request.ActorId, request.Resolution, request.AcceptDelivery, now, request.DisputeId);
            }, cancellationToken);

    /// <summary>
    /// Closing refunds unallocated escrow after the save.
    /// </summary>
    public Task<TaskResponse> CloseAsync(Guid taskId, CloseTaskRequest request, CancellationToken cancellationToken, OperationContext? context = null)
        => MutateAsync(taskId, request.ActorId, MilanorAction.CloseTask, "CloseTask", request, context,
            (task, now) => task.Close(request.ActorId, now), cancellationToken, afterMutation: RefundUnallocatedEscrowAsync);

    /// <summary>
    /// Cancel checks the expected revision before mutating and refunds unallocated escrow after the
    /// save.
    /// </summary>
    public Task<TaskResponse> CancelAsync(
        Guid taskId,
        CancelTaskRequest request,
        CancellationToken cancellationToken,
        OperationContext? context = null)
        => MutateAsync(
            taskId,
            request.ActorId,
            MilanorAction.CancelTask,
            "CancelTask",
            request,
            context,
            (task, now) => task.Cancel(request.ActorId, request.Reason, now),
            cancellationToken,
            afterMutation: RefundUnallocatedEscrowAsync,
            expectedRevision: request.ExpectedRevision);

    /// <summary>
    /// Serves as the afterMutation hook for rejected review, close and cancel, so it sees the task
    /// after the domain change has been saved. Without a balance service nothing is refunded.
    /// </summary>
    private async Task RefundUnallocatedEscrowAsync(MilanorTask task, CancellationToken cancellationToken)
    {
        if (balanceService is null)
        {
            return;
        }
        // The escrow balance comes from the balance service rather than from CalculateEscrow, so
        // any earlier movements recorded against the task are reflected.
        var escrow = await balanceService.GetEscrowBalanceAsync(task.Id, cancellationToken);
        var allocated = task.Assignments
            .SelectMany(item => item.Entries)
            .Where(entry => entry.Status is RewardEntryStatus.Earned or RewardEntryStatus.Pending or RewardEntryStatus.Settled)
            .Sum(entry => entry.Amount);
        // The refund is escrow minus every Earned, Pending or Settled entry, and never drops
        // below zero. Example: escrow 100 with entries of 30 Pending and 20 Settled refunds 50.
        // Escrow 40 against the same entries refunds nothing.
        var refundable = Math.Max(0m, escrow - allocated);
        // Only a positive remainder is credited, so a zero refund writes no balance entry.
        if (refundable > 0)
        {
            await balanceService.CreditAsync(task.RequesterId, refundable, "escrow_refund",
                task.Id, "任务结束，退回未分配的托管金", cancellationToken);
        }
    }

    /// <summary>
    /// The shared pipeline for task changes. Inside the executor delegate the order is: load,
    /// authorize, optional revision check, expire stale assignments, optional beforeMutation,
    /// mutation, save, optional afterMutation, audit, outbox, map. If anything throws before the
    /// save, the save is skipped.
    /// </summary>
    private async Task<TaskResponse> MutateAsync<TRequest>(
        Guid taskId,
        string requestActorId,
        MilanorAction action,
        string operation,
        TRequest request,
        OperationContext? context,
        Action<MilanorTask, DateTimeOffset> mutation,
        CancellationToken cancellationToken,
        Func<MilanorTask, CancellationToken, Task>? afterMutation = null,
        Func<CancellationToken, Task>? beforeMutation = null,
        int? expectedRevision = null,
        string? requestHash = null)
    {
        // The actor is resolved before the executor runs, so a blank or mismatched actor is
        // rejected before any executor work.
        var actorId = ResolveActor(requestActorId, context);
        // By default the hash covers taskId and the request, so the same body sent for different
        // tasks hashes differently. Assignment-level callers pass their own hash.
        return await operationExecutor.ExecuteAsync(
            operation,
            actorId,
            requestHash ?? RequestHasher.Compute(new { taskId, request }),
            context,
            async operationCancellationToken =>
            {
                var task = await LoadAsync(taskId, operationCancellationToken);
                await authorization.EnsureAsync(actorId, action, task, operationCancellationToken);
                // The revision is compared before stale assignments are expired, so it is checked
                // against the version the client read.
                if (expectedRevision is { } revision && task.Version != revision)
                {
                    throw new ConcurrencyConflictException(task.Id);
                }
                // The expiry result is ignored here, and any expiry change is saved together with
                // the mutation below.
                task.ExpireStaleAssignments(timeProvider.GetUtcNow());
                if (beforeMutation is not null)
                {
                    await beforeMutation(operationCancellationToken);
                }
                // A fresh clock read is taken for the mutation, after any asynchronous validation.
                mutation(task, timeProvider.GetUtcNow());
                await repository.SaveAsync(task, operationCancellationToken);
                if (afterMutation is not null)
                {
                    // afterMutation runs after the save. An exception there skips the audit and
                    // outbox writes that follow.
                    await afterMutation(task, operationCancellationToken);
                }
                // Audit records from this pipeline carry only the base metadata.
                await WriteAuditAsync(operation, actorId, task.Id, context, operationCancellationToken);
                await WriteOutboxAsync(operation, actorId, task, context, operationCancellationToken);
                return Map(task);
            },
            cancellationToken);
    }

    private async Task WriteAuditAsync(
        string action,
        string actorId,
        Guid taskId,
        OperationContext? context,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? additionalMetadata = null)
    {
        // The base metadata marks service and source. Additional entries are copied on top, so a
        // caller key named service or source replaces the default.
        var metadata = new Dictionary<string, string>
        {
            ["service"] = "milanor",
            ["source"] = "api"
        };
        if (additionalMetadata is not null)
        {
            foreach (var item in additionalMetadata)
            {
                metadata[item.Key] = item.Value;
            }
        }
        // The request id and idempotency key come from the context and are null when there is
        // none.
        await auditWriter.WriteAsync(
            new AuditRecord(
                Guid.NewGuid(),
                action,
                actorId,
                taskId,
                context?.RequestId,
                context?.IdempotencyKey,
                timeProvider.GetUtcNow(),
                metadata),
            cancellationToken);
    }

    private async Task WriteOutboxAsync(
        string eventType,
        string actorId,
        MilanorTask task,
        OperationContext? context,
        CancellationToken cancellationToken)
    {
        // The payload is a JSON snapshot of status, reward fields, filled slots and each
        // assignment's id, supplier, status and reward. Property names appear exactly as written
        // in the anonymous type.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            taskId = task.Id,
            actorId,
            status = task.Status.ToString(),
            rewardAmount = task.RewardAmount,
            rewardCurrency = task.RewardCurrency,
            rewardStatus = task.RewardStatus.ToString(),
            filledSlots = task.FilledSlots,
            assignments = task.Assignments.Select(assignment => new
            {
                assignmentId = assignment.Id,
                supplierId = assignment.SupplierId,
                status = assignment.Status.ToString(),
                rewardAmount = assignment.RewardAmount
            }),
            settlementMode = "business_flow_only",
            requestId = context?.RequestId
        });
        // The event is keyed by the aggregate name MilanorTask and the task id. The remaining
        // positional values are literals plus two separate clock reads.
        await outboxWriter.WriteAsync(
            new OutboxRecord(
                Guid.NewGuid(),
                eventType,
                "MilanorTask",
                task.Id,
                payload,
                timeProvider.GetUtcNow(),
                null,
                timeProvider.GetUtcNow(),
                0,
                null),
            cancellationToken);
    }

    private async Task<MilanorTask> LoadAsync(Guid taskId, CancellationToken cancellationToken)
    {
        // An empty Guid is rejected as a validation error before the repository is called.
        if (taskId == Guid.Empty)
        {
            throw new DomainValidationException("请提供任务 id。");
        }
        // A missing task becomes TaskNotFoundException, so callers always receive a non-null task.
        return await repository.GetAsync(taskId, cancellationToken)
            ?? throw new TaskNotFoundException(taskId);
    }

    private static string ResolveActor(string requestActorId, OperationContext? context)
    {
        // A null, empty or whitespace id is rejected before any comparison.
        if (string.IsNullOrWhiteSpace(requestActorId))
        {
            throw new DomainValidationException("请填写用户 id。");
        }
        // The untrimmed request id is compared ordinally with the context actor. So " u1" fails
        // against "u1" when a context is present, but is accepted and trimmed to "u1" when there
        // is none.
        if (context is not null
            && !string.Equals(requestActorId, context.ActorId, StringComparison.Ordinal))
        {
            // A mismatch is reported as a forbidden ViewTask operation, whatever action was
            // requested.
            throw new ForbiddenOperationException(context.ActorId, MilanorAction.ViewTask);
        }

        return requestActorId.Trim();
    }

    /// <summary>
    /// A budget cap replaces the per-slot product entirely, even when it is smaller. A null reward
    /// amount gives 0 unless a cap is set.
    /// </summary>
    internal static decimal CalculateEscrow(MilanorTask task)
        => task.RewardRules.BudgetCap
           ?? (task.RewardAmount ?? 0m) * task.ClaimRules.EffectiveSlotCapacity;

    /// <summary>
    /// RequiresRequesterApproval forces Apply mode whatever Mode says. Otherwise a blank mode falls
    /// back to FirstCome and a blank repeat to PerPersonOnce, while unknown names throw. A null dto
    /// gives ClaimPolicy.Default.
    /// </summary>
    internal static ClaimPolicy ToDomain(ClaimPolicyDto? dto)
        => dto is null
            ? ClaimPolicy.Default
            : new ClaimPolicy(
                dto.RequiresRequesterApproval
                    ? ClaimMode.Apply
                    : ParseEnum(dto.Mode, ClaimMode.FirstCome),
                ParseEnum(dto.Repeat, RepeatPolicy.PerPersonOnce),
                dto.SlotCapacity,
                dto.PerPersonLimit,
                dto.ClaimCooldownMinutes,
                dto.MaxActivePerPerson,
                dto.ClaimTimeoutMinutes,
                dto.OpensAt,
                dto.ClosesAt);

    /// <summary>
    /// Null stage and tier lists become empty arrays. A blank reward mode defaults to None and a
    /// blank stage trigger to DeliveryAccepted.
    /// </summary>
    internal static RewardPolicy ToDomain(RewardPolicyDto? dto)
        => dto is null
            ? RewardPolicy.None
            : new RewardPolicy(
                ParseEnum(dto.Mode, RewardMode.None),
                dto.BudgetCap,
                (dto.Stages ?? []).Select(stage => new RewardStage(
                    stage.Key,
                    stage.Name,
                    stage.Sequence,
                    ParseEnum(stage.Trigger, RewardStageTrigger.DeliveryAccepted),
                    stage.Amount,
                    stage.AmountType,
                    stage.RequiredArtifactKey,
                    stage.ReleaseMode)).ToArray(),
                (dto.Tiers ?? []).Select(tier => new RewardTier(
                    tier.FromQuantity,
                    tier.ToQuantity,
                    tier.UnitAmount)).ToArray());

    /// <summary>
    /// Parsing trims the text and ignores case, and Enum.TryParse also accepts numeric text.
    /// Unparsable input throws a validation error that names the enum type.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback)
        where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        if (!Enum.TryParse<TEnum>(value.Trim(), ignoreCase: true, out var parsed))
        {
            throw new DomainValidationException($"未知的 {typeof(TEnum).Name} 取值「{value}」。");
        }
        return parsed;
    }

    /// <summary>
    /// Builds the full response with every assignment, version, submission, dispute and event.
    /// Versions get a null ModelRequirementsJson here, which GetAsync fills in afterwards.
    /// </summary>
    internal static TaskResponse Map(MilanorTask task)
    {
        // An assignment's due time is the domain's stored due date. Failing that, when a claim
        // timeout is set, it is the response time (or the creation time) plus that many minutes:
        // created at 10:00, never responded, timeout 30 gives 10:30. Open slots are null when
        // capacity is int.MaxValue.
        return new TaskResponse(
            task.Id,
            task.RequesterId,
            task.Title,
            task.Description,
            task.Status.ToString(),
            task.PublishedAt,
            task.Assignments.Select(assignment => new AssignmentResponse(
                assignment.Id,
                assignment.SupplierId,
                assignment.Status.ToString(),
                assignment.Sequence,
                assignment.CreatedAt,
                assignment.RespondedAt,
                assignment.SubmittedAt,
                assignment.AcceptedAt,
                assignment.ClosedAt,
                assignment.Quantity,
                assignment.RewardAmount,
                assignment.Note,
                assignment.OutcomeReason,
                assignment.Entries.Select(entry => new AssignmentRewardEntryResponse(
                    entry.Id,
                    entry.StageKey,
                    entry.Amount,
                    entry.Currency,
                    entry.Status.ToString(),
                    entry.CreatedAt,
                    entry.SettledAt)).ToArray(),
                task.GetAssignmentTaskVersion(assignment.Id),
                task.GetAcceptedSubmissionNumber(assignment.Id),
                task.GetReworkReason(assignment.Id),
                task.GetAssignmentDueAt(assignment.Id)
                    ?? (task.ClaimRules.ClaimTimeoutMinutes > 0
                        ? (assignment.RespondedAt ?? assignment.CreatedAt)
                            .AddMinutes(task.ClaimRules.ClaimTimeoutMinutes)
                        : null))).ToArray(),
            task.RewardAmount,
            task.RewardCurrency,
            task.RewardStatus.ToString(),
            task.Versions.Select(version => new TaskVersionResponse(
                version.Number,
                version.Title,
                version.Description,
                version.CreatedBy,
                version.CreatedAt,
                version.TaskTypeKey,
                version.RequirementsJson,
                version.DeliverySpecJson,
                null)).ToArray(),
            task.Submissions.Select(submission => new DeliverySubmissionResponse(
                submission.Number,
                submission.Content,
                submission.SubmittedBy,
                submission.SubmittedAt,
                (submission.Artifacts ?? [])
                    .Select(artifact => new DeliveryArtifactResponse(
                        artifact.Id,
                        artifact.SubmissionNumber,
                        artifact.Kind,
                        artifact.Name,
                        artifact.Uri,
                        artifact.Content,
                        artifact.MetadataJson,
                        artifact.SubmittedBy,
                        artifact.CreatedAt)).ToArray(),
                submission.AssignmentId,
                submission.Quantity)).ToArray(),
            task.Disputes.Select(dispute => new DisputeResponse(
                dispute.Id,
                dispute.OpenedBy,
                dispute.Reason,
                dispute.OpenedAt,
                dispute.Status.ToString(),
                dispute.ResolvedBy,
                dispute.Resolution,
                dispute.AcceptedDelivery,
                dispute.ResolvedAt,
                dispute.AssignmentId)).ToArray(),
            task.Events.Select(taskEvent => new TaskEventResponse(
                taskEvent.Name,
                taskEvent.ActorId,
                taskEvent.OccurredAt,
                taskEvent.Data)).ToArray(),
            task.TaskTypeKey,
            task.TaskTemplateVersionId,
            task.RequirementsJson,
            task.DeliverySpecJson,
            new ClaimPolicyDto(
                task.ClaimRules.Mode.ToString(),
                task.ClaimRules.Repeat.ToString(),
                task.ClaimRules.SlotCapacity,
                task.ClaimRules.PerPersonLimit,
                task.ClaimRules.ClaimCooldownMinutes,
                task.ClaimRules.MaxActivePerPerson,
                task.ClaimRules.ClaimTimeoutMinutes,
                task.ClaimRules.OpensAt,
                task.ClaimRules.ClosesAt,
                task.ClaimRules.Mode is ClaimMode.Apply),
            new RewardPolicyDto(
                task.RewardRules.Mode.ToString(),
                task.RewardRules.BudgetCap,
                task.RewardRules.StageList.Select(stage => new RewardStageDto(
                    stage.Key,
                    stage.Name,
                    stage.Sequence,
                    stage.Trigger.ToString(),
                    stage.Amount,
                    stage.AmountType,
                    stage.RequiredArtifactKey,
                    stage.ReleaseMode)).ToArray(),
                task.RewardRules.TierList.Select(tier => new RewardTierDto(
                    tier.FromQuantity,
                    tier.ToQuantity,
                    tier.UnitAmount)).ToArray()),
            task.FilledSlots,
            task.ClaimRules.EffectiveSlotCapacity == int.MaxValue ? null : task.OpenSlots,
            task.Version);
    }

    /// <summary>
    /// Empties the assignments, versions, submissions, disputes and events, and replaces the
    /// requirements with a public projection. All other fields, such as reward and claim policy,
    /// stay as Map produced them.
    /// </summary>
    internal static TaskResponse MapPublic(
        TaskResponse task,
        TaskTemplateResponse? template) => task with
        {
            Assignments = Array.Empty<AssignmentResponse>(),
            Versions = Array.Empty<TaskVersionResponse>(),
            Submissions = Array.Empty<DeliverySubmissionResponse>(),
            Disputes = Array.Empty<DisputeResponse>(),
            Events = Array.Empty<TaskEventResponse>(),
            RequirementsJson = TaskFieldProjection.PublicRequirements(
                task.RequirementsJson, task.TaskTemplateVersionId,
                task.TaskTypeKey, template, false)
        };
}
