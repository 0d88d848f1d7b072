using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;
using static BraneRen.Milanor.Server.HttpPipeline;

namespace BraneRen.Milanor.Server;

/// <summary>Sign-in, tasks, drafts, templates and the assistant under api/milanor.</summary>
public static class TaskRoutes
{
    public static void MapMilanorAuthRoutes(this WebApplication app)
    {
        var auth = app.MapGroup("/api/milanor/auth");
        auth.MapPost("/login", async (LoginRequest body, IIdentityService identity, ITokenIssuer tokens, CancellationToken ct)
            => tokens.Issue(await identity.AuthenticateAsync(body.ActorId, body.Password, ct), MilanorAuthenticationSource.OperationsPassword));
        auth.MapPost("/register", async (RegisterRequest body, IRegistrationService registration, ITokenIssuer tokens, CancellationToken ct)
            => tokens.Issue(await registration.RegisterAsync(body.ActorId, body.Password, ct), MilanorAuthenticationSource.OperationsPassword));

        var desktop = app.MapGroup("/api/milanor/desktop");
        desktop.MapGet("/capabilities", async (HttpContext http, IMilanorAuthorization authorization, CancellationToken ct) =>
        {
            var actor = Actor(http);
            var allowed = new List<string>();
            foreach (var action in Enum.GetValues<MilanorAction>())
            {
                try
                {
                    await authorization.EnsureAsync(actor, action, cancellationToken: ct);
                    allowed.Add(action.ToString());
                }
                catch (ForbiddenOperationException)
                {
                }
            }
            return new DesktopCapabilitiesResponse(actor, allowed);
        });
        desktop.MapPost("/operation-receipts/read", (DesktopOperationReceiptRequest body, HttpContext http, ReceiptOperationExecutor receipts)
            => receipts.Read(Actor(http), body.OperationId) ?? throw new KeyNotFoundException("没有找到这次操作的回执。"));
    }

    public static void MapMilanorTaskRoutes(this WebApplication app)
    {
        var tasks = app.MapGroup("/api/milanor/tasks");
        tasks.MapGet("/mine", (HttpContext http, ITaskService service, CancellationToken ct) => service.ListMineAsync(ct, Context(http)));
        tasks.MapGet("/available", (HttpContext http, ITaskService service, CancellationToken ct) => service.ListAvailableAsync(ct, Context(http)));
        tasks.MapPost("/search", (TaskSearchRequest body, HttpContext http, ITaskSearchService service, CancellationToken ct)
            => service.SearchAsync(body, ct, Context(http)));
        tasks.MapGet("/{id:guid}", (Guid id, HttpContext http, ITaskService service, CancellationToken ct) => service.GetAsync(id, ct, Context(http)));
        tasks.MapGet("/{id:guid}/candidate", (Guid id, HttpContext http, ITaskService service, CancellationToken ct)
            => service.GetCandidateAsync(id, ct, Context(http)));
        Command<ClaimTaskRequest>(tasks, "claim", (s, id, body, ct, context) => s.ClaimAsync(id, body, ct, context));
        Command<RequestAssignmentRequest>(tasks, "assignments", (s, id, body, ct, context) => s.RequestAssignmentAsync(id, body, ct, context));
        Command<AssignSupplierRequest>(tasks, "assignment", (s, id, body, ct, context) => s.AssignSupplierAsync(id, body, ct, context));
        Command<UpdateTaskRequest>(tasks, "update", (s, id, body, ct, context) => s.UpdateAsync(id, body, ct, context));
        Command<SettleRewardRequest>(tasks, "settlement", (s, id, body, ct, context) => s.SettleRewardAsync(id, body, ct, context));
        Command<SubmitDeliveryRequest>(tasks, "submission", (s, id, body, ct, context) => s.SubmitDeliveryAsync(id, body, ct, context));
        Command<PrecheckTaskRequest>(tasks, "precheck", (s, id, body, ct, context) => s.PrecheckAsync(id, body, ct, context));
        Command<AcceptTaskRequest>(tasks, "acceptance", (s, id, body, ct, context) => s.AcceptAsync(id, body, ct, context));
        Command<RequestReworkRequest>(tasks, "rework", (s, id, body, ct, context) => s.RequestReworkAsync(id, body, ct, context));
        Command<OpenDisputeRequest>(tasks, "dispute", (s, id, body, ct, context) => s.OpenDisputeAsync(id, body, ct, context));
        Command<RespondToDisputeRequest>(tasks, "dispute/respond", (s, id, body, ct, context) => s.RespondToDisputeAsync(id, body, ct, context));
        Command<ResolveDisputeRequest>(tasks, "dispute/resolve", (s, id, body, ct, context) => s.ResolveDisputeAsync(id, body, ct, context));
        Command<CloseTaskRequest>(tasks, "close", (s, id, body, ct, context) => s.CloseAsync(id, body, ct, context));
        Command<CancelTaskRequest>(tasks, "cancel", (s, id, body, ct, context) => s.CancelAsync(id, body, ct, context));
        Command<ReviewDecisionRequest>(tasks, "review/approve", (s, id, body, ct, context) => s.ApprovePendingReviewAsync(id, body.ActorId, ct, context));
        Command<ReviewDecisionRequest>(tasks, "review/reject", (s, id, body, ct, context) => s.RejectPendingReviewAsync(id, body.ActorId, body.Reason, ct, context));
        AssignmentCommand<ApproveAssignmentRequest>(tasks, "approve", (s, id, assignment, body, ct, context) => s.ApproveAssignmentAsync(id, assignment, body, ct, context));
        AssignmentCommand<RejectAssignmentRequest>(tasks, "reject", (s, id, assignment, body, ct, context) => s.RejectAssignmentAsync(id, assignment, body, ct, context));
        AssignmentCommand<ReleaseAssignmentRequest>(tasks, "release", (s, id, assignment, body, ct, context) => s.ReleaseAssignmentAsync(id, assignment, body, ct, context));
        AssignmentCommand<PickWinnerRequest>(tasks, "pick", (s, id, assignment, body, ct, context) => s.PickWinnerAsync(id, assignment, body, ct, context));
        AssignmentCommand<ConfirmEngagementRequest>(tasks, "confirm-engagement", (s, id, assignment, body, ct, context)
            => s.ConfirmEngagementAsync(id, body with { AssignmentId = assignment }, ct, context));
        tasks.MapPost("/{id:guid}/assignments/{assignmentId:guid}/reward-stages/{stageKey}/release",
            (Guid id, Guid assignmentId, string stageKey, ReleaseRewardStageRequest body, HttpContext http, ITaskService service, CancellationToken ct)
                => service.ReleaseRewardStageAsync(id, assignmentId, stageKey, body, ct, Context(http)));

        var desktop = app.MapGroup("/api/milanor/desktop");
        Command<SubmitDeliveryRequest>(desktop.MapGroup("/tasks"), "submission", (s, id, body, ct, context) => s.SubmitDeliveryAsync(id, body, ct, context));
        Command<AcceptTaskRequest>(desktop.MapGroup("/tasks"), "acceptance", (s, id, body, ct, context) => s.AcceptAsync(id, body, ct, context));
        desktop.MapPost("/task-drafts/validate", (TaskDraftRequest body, HttpContext http, TaskDraftService drafts, CancellationToken ct)
            => drafts.ValidateAsync(body, Context(http), ct));
        desktop.MapPost("/task-drafts/publish", (PublishTaskDraftRequest body, HttpContext http, TaskDraftService drafts, CancellationToken ct)
            => drafts.PublishAsync(body, Context(http), ct));

        app.MapGet("/api/milanor/task-templates", (HttpContext http, ITaskTemplateService templates, CancellationToken ct) =>
        {
            Actor(http);
            return templates.ListPublishedAsync(ct);
        });
    }

    public static void MapMilanorAssistantRoutes(this WebApplication app)
    {
        var assistant = app.MapGroup("/api/milanor/assistant");
        assistant.MapPost("/intent", (AssistantIntentRequest body, HttpContext http, IAssistantIntentRouter router, AssistantMemoryContext memory, CancellationToken ct) =>
        {
            var context = Context(http);
            memory.Bind(context.ActorId, body.Message);
            return router.RouteAsync(body, ct, context);
        });
        assistant.MapPost("/intake", (TaskIntakeRequest body, HttpContext http, ITaskIntakeService intake, AssistantMemoryContext memory, CancellationToken ct) =>
        {
            memory.Bind(Actor(http), body.Message);
            return intake.AnalyzeAsync(Actor(http), body, ct);
        });
        assistant.MapPost("/supplier", (SupplierAssistantRequest body, HttpContext http, ISupplierAssistantService supplier, AssistantMemoryContext memory, CancellationToken ct) =>
        {
            var context = Context(http);
            memory.Bind(context.ActorId, body.Message ?? "");
            return supplier.HandleAsync(context.ActorId, body, context, ct);
        });
        assistant.MapGet("/tools", (HttpContext http, IAssistantToolCatalogService catalog, CancellationToken ct) => catalog.GetAvailableAsync(Context(http), ct));
        assistant.MapPost("/prepare-task", PrepareTaskAsync);
    }

    /// <summary>
    /// Checks a task the assistant prepared as a draft and publishes it when the draft is complete;
    /// otherwise answers with what is still missing.
    /// </summary>
    private static async Task<TaskPublicationResponse> PrepareTaskAsync(
        PrepareTaskRequest body, HttpContext http, TaskDraftService drafts, CancellationToken ct)
    {
        var context = Context(http);
        var validation = await drafts.ValidateAsync(new TaskDraftRequest(body.Title, body.Description, body.TaskTypeKey ?? "generic",
            body.TaskTemplateVersionId, body.RequirementsJson ?? "{}", body.DeliverySpecJson, body.RewardAmount, body.RewardCurrency,
            body.RequireRequesterApproval ? new ClaimPolicyDto(RequiresRequesterApproval: true) : null), context, ct);
        var issues = string.Join("；", validation.Issues.Select(item => item.Message));
        var analysis = new ConversationAnalysisResponse(true, "draft_task", body.Title, body.Description, issues, body.InferenceRoute, true,
            ConversationId: body.ConversationId, CanAutoPublish: validation.IsValid, NeedsHumanReview: validation.RequiresHumanReview,
            RiskFlags: validation.RiskFlags, MissingFields: validation.Issues.Select(item => item.Field).ToArray());
        if (!validation.IsValid)
            return new TaskPublicationResponse("needs_clarification", issues, issues, [], null, analysis);
        var published = await drafts.PublishAsync(new PublishTaskDraftRequest(validation.Draft, validation.DraftHash, UserConfirmed: true), context, ct);
        return new TaskPublicationResponse(published.Decision, published.Decision == "manual_review" ? "任务已进入运营审核。" : "任务已发布。",
            null, [], published.Task, analysis);
    }

    private delegate Task<TaskResponse> TaskCommand<in TRequest>(ITaskService service, Guid taskId, TRequest body, CancellationToken ct, OperationContext context);

    private delegate Task<TaskResponse> AssignmentCommandHandler<in TRequest>(ITaskService service, Guid taskId, Guid assignmentId, TRequest body, CancellationToken ct, OperationContext context);

    private static void Command<TRequest>(RouteGroupBuilder group, string path, TaskCommand<TRequest> handler)
        => group.MapPost($"/{{id:guid}}/{path}", (Guid id, TRequest body, HttpContext http, ITaskService service, CancellationToken ct)
            => handler(service, id, body, ct, Context(http)));

    private static void AssignmentCommand<TRequest>(RouteGroupBuilder group, string path, AssignmentCommandHandler<TRequest> handler)
        => group.MapPost($"/{{id:guid}}/assignments/{{assignmentId:guid}}/{path}",
            (Guid id, Guid assignmentId, TRequest body, HttpContext http, ITaskService service, CancellationToken ct)
                => handler(service, id, assignmentId, body, ct, Context(http)));
}
