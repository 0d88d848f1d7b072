/*
 * Turns an assistant tool request into a plan the client acts on. The plan may be a page to
 * navigate to, a clarification, a list of tasks or assignments to choose from, a discussion
 * prompt, or a confirmable call to a task API endpoint. PrepareAsync resolves the tool against the
 * caller's available catalog. It then maps catalog-level tools straight to pages, or narrows down
 * a task, authorizes against it, and narrows down an assignment. EligibleTask and
 * EligibleAssignment hold the ownership and status rules, which are used both to build pick lists
 * and to validate an id the caller supplied.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class AssistantActionPlanService : IAssistantActionPlanService
{
    /// <summary>
    /// tasks supplies the caller's own tasks as response objects for pick lists, while repository
    /// loads the domain entity needed for the authorization and claim-window checks.
    /// </summary>
    private readonly ITaskService tasks;
    private readonly ITaskRepository repository;
    private readonly IAssistantToolCatalogService toolCatalog;
    private readonly IMilanorAuthorization authorization;

    public AssistantActionPlanService(
        ITaskService tasks,
        ITaskRepository repository,
        IAssistantToolCatalogService toolCatalog,
        IMilanorAuthorization authorization)
    {
        this.tasks = tasks; this.repository = repository; this.toolCatalog = toolCatalog; this.authorization = authorization;
    }

    /// <summary>
    /// Each early return ends the planning at the first step that lacks enough information. That
    /// step is the tool, then the task, then the assignment, then the latest submission, so a
    /// request missing an id gets a selection list rather than an error.
    /// </summary>
    public async Task<AssistantActionPlanResponse> PrepareAsync(
        AssistantActionPlanRequest request, OperationContext context, CancellationToken cancellationToken)
    {
        var all = await toolCatalog.GetAvailableAsync(context, cancellationToken);
        // The tool name is trimmed and matched ignoring case, so " View_Profile " matches
        // "view_profile". A null or unmatched name throws DomainValidationException. Two catalog
        // entries differing only by case would make SingleOrDefault throw.
        var definition = all.SingleOrDefault(item => string.Equals(item.Name, request.ToolName?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new DomainValidationException("当前账号没有这个可用操作，请重新描述要处理的事情。");
        var name = definition.Name;
        // Tools in this table need no task checks and map to a fixed message and page. Only
        // assign_supplier and resolve_dispute append the task id as a query parameter, and only
        // when one was given.
        var navigation = name switch
        {
            "view_profile" => ("查看你的个人主页。", "user.html"),
            "view_my_tasks" => ("查看你发布和接取的任务。", "task-center.html"),
            "search_tasks" or "view_available_tasks" or "find_tasks" => ("查看和筛选可接取任务。", "task-center.html"),
            "publish_task" or "draft_task" => ("回到助手整理需求并确认任务草案。", "index.html"),
            "view_task_templates" => ("在助手中描述需求，系统会按可用任务类型整理条件。", "index.html"),
            "manage_users" => ("查看用户与权限管理。", "operations-users.html"),
            "view_audit" => ("查看审计日志。", "operations-audit.html"),
            "operations_review" or "operations_precheck" => ("在任务运营中选择任务并发起复核。", "operations-tasks.html"),
            "assign_supplier" or "resolve_dispute" => ("在任务运营中选择任务，核对参与者或争议材料后处理。", request.TaskId is null ? "operations-tasks.html" : $"operations-tasks.html?task={request.TaskId:D}"),
            "view_human_actions" or "resolve_human_action" or "view_operations_overview" => ("查看运营待处理事项。", "operations.html"),
            "manage_business_agent_configuration" => ("查看智能服务配置。", "operations-settings.html"),
            _ => ((string Message, string Path)?)null
        };
        if (navigation is not null)
        {
            return Navigate(name, navigation.Value.Message, navigation.Value.Path);
        }
        if (request.TaskId is null)
        {
            // Claiming works from tasks the caller does not own, so a list of the caller's own
            // tasks would be the wrong source; the caller is sent to browse claimable tasks
            // instead.
            if (name is "claim_task" or "apply_task" or "view_candidate_task")
            {
                return Navigate(name, "请先查看可接取任务，选择具体任务并确认详情。", "task-center.html");
            }
            // Candidate tasks come only from the caller's own list and are filtered by the same
            // rule that later validates a chosen task. An empty result yields "clarify" and any
            // match yields "select_task".
            var candidates = (await tasks.ListMineAsync(cancellationToken, context))
                .Where(task => EligibleTask(name, task, context.ActorId))
                .Select(task => new AssistantActionTaskOption(task.Id, task.Title, task.Status)).ToArray();
            return candidates.Length == 0
                ? new AssistantActionPlanResponse("clarify", "目前没有符合这个操作条件的任务。你可以先查看任务中心确认状态。", name, null, null, null, null, null, null, false, null)
                : new AssistantActionPlanResponse("select_task", "请明确选择要处理的任务。", name, candidates, null, null, null, null, null, false, null);
        }

        // The domain entity is needed here because authorization and IsOpenForClaim work on it. It
        // is mapped to a response object afterwards for the eligibility rules.
        var task = await repository.GetAsync(request.TaskId.Value, cancellationToken)
            ?? throw new TaskNotFoundException(request.TaskId.Value);
        // view_candidate_task always requires ClaimTask, as the candidate view does. Any other RequiredAction that
        // does not parse (ignoring case) falls back to ViewTask.
        var required = name == "view_candidate_task"
            ? MilanorAction.ClaimTask
            : Enum.TryParse(definition.RequiredAction, true, out MilanorAction action)
                ? action
                : MilanorAction.ViewTask;
        await authorization.EnsureAsync(context.ActorId, required, task, cancellationToken);
        var current = TaskService.Map(task);
        if (name is "claim_task" or "apply_task" or "view_candidate_task")
        {
            // A requester can never claim their own task, and the claim window is checked at the
            // current UTC time. A passing task only leads to the detail page in candidate mode,
            // not to a direct claim call.
            return current.RequesterId == context.ActorId || !task.IsOpenForClaim(DateTimeOffset.UtcNow)
                ? new AssistantActionPlanResponse("clarify", "这个任务目前不能由你接取，请重新选择任务。", name, null, null, null, null, null, null, false, null)
                : Navigate(name, "请先查看完整任务详情，再明确确认接取。", $"task-detail.html?id={current.Id:D}&candidate=true");
        }
        // This runs after authorization, so a caller who is allowed to act may still be refused
        // because of ownership or status.
        if (!EligibleTask(name, current, context.ActorId))
        {
            return new AssistantActionPlanResponse("clarify", "这个任务的归属或当前状态不支持该操作。", name, null, null, null, null, null, null, false, null);
        }
        if (name is "discuss_task" or "update_task")
        {
            return new AssistantActionPlanResponse("discuss", $"正在讨论任务：{current.Title}。修改内容会先生成草案，确认后才保存。", name, null, null, null, null, null, null, false, null);
        }
        if (name == "view_task_detail")
        {
            return Navigate(name, "查看任务详情和最新进度。", $"task-detail.html?id={current.Id:D}");
        }

        // Every Confirm plan shares this same dictionary instance. Keys added later, such as
        // assignmentId at the assignment step and submissionNumber after the switch has already
        // built the response, still appear in the returned body.
        var body = new Dictionary<string, string> { ["actorId"] = context.ActorId };
        var route = $"/api/milanor/tasks/{current.Id:D}";
        if (name == "cancel_task")
        {
            return Confirm(
                $"确认取消「{current.Title}」？取消后将关闭有效接取名额。",
                route + "/cancel",
                new AssistantActionField("reason", "取消原因", "textarea", true));
        }
        if (name == "start_clarification")
        {
            return Confirm($"确认开始整理「{current.Title}」的需求？", route + "/clarification");
        }
        // The current title and description are prefilled so that confirming without edits keeps
        // the existing version text.
        if (name == "confirm_task_version")
        {
            return Confirm(
                $"请核对并确认「{current.Title}」的任务版本。",
                route + "/version",
                new AssistantActionField("title", "任务标题", "text", true, current.Title),
                new AssistantActionField("description", "任务说明", "textarea", true, current.Description));
        }
        if (name == "close_task")
        {
            return Confirm($"确认关闭「{current.Title}」？", route + "/close");
        }
        if (name is "assign_supplier" or "release_reward_stage" or "resolve_dispute")
        {
            return Navigate(name, "请在任务详情核对参与者、阶段或争议材料后处理。", $"task-detail.html?id={current.Id:D}");
        }

        // The same rule that produced the selection list validates a supplied AssignmentId, so an
        // id for an assignment the caller may not act on is refused instead of being used.
        var choosable = current.Assignments.Where(item => EligibleAssignment(name, current, item, context.ActorId)).ToArray();
        if (request.AssignmentId is null)
        {
            return choosable.Length == 0
                ? new AssistantActionPlanResponse("clarify", "目前没有符合该操作条件的接取记录，请查看任务详情。", name, null, null, null, null, null, null, false, null)
                : new AssistantActionPlanResponse(
                    "select_assignment",
                    "请选择本次要处理的接取记录。",
                    name,
                    null,
                    choosable.Select(item => new AssistantActionAssignmentOption(item.Id, item.SupplierId, item.Status)).ToArray(),
                    null,
                    null,
                    null,
                    null,
                    false,
                    null);
        }

        // SingleOrDefault over ids from a single task's assignments yields null for an id outside
        // the choosable set, which turns into "clarify".
        var selected = choosable.SingleOrDefault(item => item.Id == request.AssignmentId.Value);
        if (selected is null)
        {
            return new AssistantActionPlanResponse("clarify", "这条接取记录的归属或状态不支持该操作，请重新选择。", name, null, null, null, null, null, null, false, null);
        }
        body["assignmentId"] = selected.Id.ToString("D");
        var assignmentRoute = $"{route}/assignments/{selected.Id:D}";
        // Endpoints that act on a delivery sit under the task route, while application and release
        // actions sit under the assignment route. For submit_delivery, a PerUnit reward policy
        // adds a required quantity field beside the content field. Any tool not listed here
        // throws.
        var response = name switch
        {
            "submit_delivery" => Confirm(
                $"请确认「{current.Title}」本次交付内容。",
                route + "/submission",
                current.RewardPolicy?.Mode == "PerUnit"
                    ? new[]
                    {
                        new AssistantActionField("content", "交付内容与证明说明", "textarea", true),
                        new AssistantActionField("quantity", "本次交付数量", "number", true)
                    }
                    : new[] { new AssistantActionField("content", "交付内容与证明说明", "textarea", true) }),
            "accept_delivery" => Confirm($"确认验收「{current.Title}」的这份交付物？", route + "/acceptance"),
            "precheck_delivery" => Confirm("请确认交付物预检结果。", route + "/precheck", new AssistantActionField("notes", "预检说明", "textarea", true)),
            "request_rework" => Confirm($"请确认「{current.Title}」这份交付需要修改的内容。", route + "/rework", new AssistantActionField("reason", "返工要求", "textarea", true)),
            "open_dispute" => Confirm("请核对接取记录并确认发起争议。", route + "/dispute", new AssistantActionField("reason", "争议原因", "textarea", true)),
            "release_assignment" => Confirm("确认退出或释放这条接取记录？", assignmentRoute + "/release", new AssistantActionField("reason", "退出或释放原因", "textarea", true)),
            "approve_application" => Confirm("确认同意此用户接取任务？", assignmentRoute + "/approve"),
            "reject_application" => Confirm("确认拒绝这条接取申请？", assignmentRoute + "/reject", new AssistantActionField("reason", "拒绝原因", "textarea", true)),
            "pick_winner" => Confirm("确认将这条接取记录选为最终中选者？", assignmentRoute + "/pick"),
            "settle_reward" => Confirm("请核对奖励金额，确认登记这条接取记录的结算结果。", route + "/settlement"),
            _ => throw new DomainValidationException("暂不支持这个操作，请到任务详情查看可用操作。")
        };

        // Only the highest-numbered submission of the selected assignment is used. With
        // submissions numbered 1, 2 and 3 it picks 3.
        var submission = current.Submissions
            .Where(item => item.AssignmentId == selected.Id)
            .OrderByDescending(item => item.Number)
            .FirstOrDefault();
        // Accepting or requesting rework needs a concrete submission to act on. The submission
        // number and the task revision seen while planning are sent so the action targets exactly
        // what was reviewed.
        if (name is "accept_delivery" or "request_rework")
        {
            if (submission is null)
            {
                throw new DomainValidationException("请先查看最新交付物。");
            }
            body["submissionNumber"] = submission.Number.ToString();
            body["expectedRevision"] = current.Revision.ToString();
        }

        if (name is "accept_delivery" or "request_rework" or "precheck_delivery" or "open_dispute")
        {
            var deliveryText = submission?.Content ?? "尚无交付内容";
            // Long delivery text is cut for display. Content of 5000 characters keeps its first
            // 3000 and gains a note pointing to the task detail page.
            if (deliveryText.Length > 3000) deliveryText = deliveryText[..3000] + "…（完整内容见任务详情）";
            // The record is copied with only Summary replaced, so the endpoint, fields and shared
            // body stay as the switch built them.
            response = response with { Summary = $"接取者：{selected.SupplierId}\n交付内容：{deliveryText}\n请核对任务详情和交付材料后再确认。" };
        }

        return response;

        // The local function captures name, current and body, so it is only valid after current is
        // assigned. Every confirm plan returns to the task detail page.
        AssistantActionPlanResponse Confirm(
            string message, string endpoint, params AssistantActionField[] fields) =>
            new("confirm", message, name, null, null, fields, endpoint,
                body, $"task-detail.html?id={current.Id:D}", true, null);
    }

    /// <summary>
    /// Navigation plans carry only the tool, the message and the target path; no endpoint or body
    /// is included.
    /// </summary>
    private static AssistantActionPlanResponse Navigate(string tool, string message, string path) =>
        new("navigate", message, tool, null, null, null, null, null, path, false, null);

    /// <summary>
    /// The result decides both which of the caller's tasks are listed and whether a chosen task may
    /// be acted on.
    /// </summary>
    private static bool EligibleTask(string tool, TaskResponse task, string actorId)
    {
        var mine = task.RequesterId == actorId;
        // "Open" means any status before completion. Cancelling is refused once a task is
        // Completed, Disputed or in a status not listed here.
        var open = task.Status is "Published" or "PendingReview" or "Clarifying" or "VersionConfirmed" or "InProgress";
        return tool switch
        {
            "cancel_task" => mine && open,
            "update_task" => mine && task.Status is "VersionConfirmed" or "InProgress" && !task.Assignments.Any(item => item.Status is "Claimed" or "EngagementConfirmed" or "Submitted" or "PreChecked" or "Accepted" or "Disputed"),
            "start_clarification" => mine && task.Status == "Published",
            "confirm_task_version" => mine && task.Status == "Clarifying",
            "assign_supplier" => mine && task.Status is "VersionConfirmed" or "InProgress",
            "close_task" => mine && task.Status is "Completed" or "InProgress",
            "discuss_task" or "view_task_detail" => mine || task.Assignments.Any(item => item.SupplierId == actorId),
            "release_reward_stage" => mine && task.Assignments.Any(item => item.RewardEntries.Any(entry => entry.Status == "Pending")),
            "resolve_dispute" => task.Status == "Disputed",
            _ => task.Assignments.Any(item => EligibleAssignment(tool, task, item, actorId))
        };
    }

    /// <summary>
    /// Each tool combines a role (requester or supplier of this assignment) with allowed assignment
    /// statuses. Unknown tools are never eligible.
    /// </summary>
    private static bool EligibleAssignment(string tool, TaskResponse task, AssignmentResponse item, string actorId)
    {
        var requester = task.RequesterId == actorId;
        var supplier = item.SupplierId == actorId;
        return tool switch
        {
            "submit_delivery" => supplier && item.Status is "Claimed" or "EngagementConfirmed" or "Submitted",
            "precheck_delivery" => item.Status == "Submitted",
            "accept_delivery" or "request_rework" or "pick_winner" => requester && item.Status is "Submitted" or "PreChecked",
            "open_dispute" => (requester || supplier) && item.Status is "Submitted" or "PreChecked",
            "release_assignment" => (requester || supplier) && item.Status is "Applied" or "Claimed",
            "approve_application" => requester && item.Status == "Applied",
            "reject_application" => requester && item.Status is "Applied" or "Claimed" or "Submitted",
            "settle_reward" => requester && item.Status == "Accepted"
                && item.RewardEntries.Any(entry => entry.Status == "Earned")
                && !item.RewardEntries.Any(entry => entry.Status == "Pending"),
            _ => false
        };
    }
}
