/*
 * Maps the operations back-office HTTP API onto application services and protects the business
 * agent's API key. Most endpoints take the caller from Actor(http) and the operation context from
 * Context(http), then hand them to a service. Some endpoints check authorization here first;
 * others pass the actor on and leave the check to the service. Withdrawal review, task template
 * creation and agent configuration saves go through IOperationExecutor with an operation name and
 * a request hash. Map overloads turn records into response types, and the configuration response
 * shows only whether a key is stored.
 */
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;
using Microsoft.AspNetCore.DataProtection;
using static BraneRen.Milanor.Server.HttpPipeline;

namespace BraneRen.Milanor.Server;

/// <summary>The operations back office under api/milanor/operations.</summary>
public static class OperationsRoutes
{
    /// <summary>
    /// Every route shares the /api/milanor/operations prefix from one route group.
    /// </summary>
    public static void MapMilanorOperationsRoutes(this WebApplication app)
    {
        var ops = app.MapGroup("/api/milanor/operations");
        // Returns permission flags and does not fail when a permission is missing.
        ops.MapGet("/access", async (HttpContext http, IMilanorAuthorization authorization, IActorDirectory actors, CancellationToken ct) =>
        {
            var actor = Actor(http);
            // Checks the actions in order and returns true only if all pass. The first
            // ForbiddenOperationException stops the loop and gives false; any other exception
            // still propagates.
            async Task<bool> Allowed(params MilanorAction[] actions)
            {
                try
                {
                    foreach (var action in actions) await authorization.EnsureAsync(actor, action, cancellationToken: ct);
                    return true;
                }
                catch (ForbiddenOperationException)
                {
                    return false;
                }
            }
            // The first flag needs both page and data view rights. The super-admin flag is false
            // when the directory has no such actor. The last flag reflects ManageWithdrawalRules.
            return new OperationsAccessResponse(actor, await Allowed(MilanorAction.ViewOperationsPage, MilanorAction.ViewOperations),
                (await actors.GetAsync(actor, ct))?.Role == MilanorActorRole.SuperAdmin, await Allowed(MilanorAction.ManageWithdrawalRules));
        });
        ops.MapGet("/overview", (HttpContext http, IOperationsService operations, CancellationToken ct)
            => operations.GetOverviewAsync(Actor(http), ct, Context(http)));
        // A blank status becomes null, so whitespace and a missing status reach the service the
        // same way.
        ops.MapGet("/tasks", (HttpContext http, IOperationsService operations, string? status, CancellationToken ct)
            => operations.ListTasksAsync(Actor(http), string.IsNullOrWhiteSpace(status) ? null : status, ct, Context(http)));
        ops.MapGet("/audit", (HttpContext http, IOperationsService operations, Guid? taskId, CancellationToken ct)
            => operations.ListAuditAsync(Actor(http), taskId, ct, Context(http)));
        // includeProcessed defaults to false when the query leaves it out.
        ops.MapGet("/outbox", (HttpContext http, IOperationsService operations, bool? includeProcessed, CancellationToken ct)
            => operations.ListOutboxAsync(Actor(http), includeProcessed ?? false, ct, Context(http)));

        ops.MapGet("/actors", (HttpContext http, IActorService actors, CancellationToken ct) => actors.ListSummariesAsync(Actor(http), ct, Context(http)));
        ops.MapGet("/actors/{actorId}", (string actorId, HttpContext http, IActorService actors, CancellationToken ct)
            => actors.GetSummaryAsync(Actor(http), actorId, ct, Context(http)));
        ops.MapPost("/actors", (CreateActorRequest body, HttpContext http, IActorService actors, CancellationToken ct)
            => actors.CreateAsync(Actor(http), body, ct, Context(http)));
        ops.MapPatch("/actors/{actorId}", (string actorId, UpdateActorRequest body, HttpContext http, IActorService actors, CancellationToken ct)
            => actors.UpdateAsync(Actor(http), actorId, body, ct, Context(http)));
        // Delete, password reset and system-message deactivation all answer 204 with no body.
        ops.MapDelete("/actors/{actorId}", async (string actorId, HttpContext http, IActorService actors, CancellationToken ct) =>
        {
            await actors.DeleteAsync(Actor(http), actorId, ct, Context(http));
            return Results.NoContent();
        });
        ops.MapPost("/actors/{actorId}/password", async (string actorId, ResetActorPasswordRequest body, HttpContext http, IActorService actors, CancellationToken ct) =>
        {
            await actors.ResetPasswordAsync(Actor(http), actorId, body.Password, ct, Context(http));
            return Results.NoContent();
        });
        // Permission records go through the private Map overload for ActorPermissionRecord.
        ops.MapGet("/actors/{actorId}/permissions", async (string actorId, HttpContext http, IPermissionService permissions, CancellationToken ct)
            => (await permissions.ListAsync(Actor(http), actorId, ct)).Select(Map));
        ops.MapPost("/actors/{actorId}/permissions", async (string actorId, GrantPermissionRequest body, HttpContext http, IPermissionService permissions, CancellationToken ct)
            => Map(await permissions.SetAsync(Actor(http), actorId, body.Permission, body.Granted, ct, Context(http))));

        // Injects the concrete LedgerBalanceService, so the container must resolve that type
        // itself; listing needs ViewOperations.
        ops.MapGet("/withdrawals", async (HttpContext http, IMilanorAuthorization authorization, LedgerBalanceService balances, CancellationToken ct) =>
        {
            await authorization.EnsureAsync(Actor(http), MilanorAction.ViewOperations, cancellationToken: ct);
            return balances.ListAllWithdrawals().Select(AccountRoutes.Map);
        });
        ops.MapPost("/withdrawals/{id:guid}/review", async (Guid id, WithdrawalReviewRequest body, HttpContext http, IMilanorAuthorization authorization,
            IBalanceService balances, IOperationExecutor executor, CancellationToken ct) =>
        {
            // Review is allowed with ViewOperations, and the check runs before the executor, so a
            // refused caller never reaches it.
            await authorization.EnsureAsync(Actor(http), MilanorAction.ViewOperations, cancellationToken: ct);
            // The hash covers the route id and the body together, so identical bodies for two
            // different withdrawals hash differently; the calling actor is recorded as reviewer.
            return await executor.ExecuteAsync("ReviewWithdrawal", Actor(http), RequestHasher.Compute(new { id, body }), Context(http),
                async token => AccountRoutes.Map(await balances.ReviewAsync(id, body.Approve, Actor(http), body.Note, token)), ct);
        });
        ops.MapGet("/withdrawal-rules", async (HttpContext http, IMilanorAuthorization authorization, IWithdrawalPolicyConfigurationService rules, CancellationToken ct) =>
        {
            // Reading rules checks ViewOperations here; the PUT below makes no check of its own
            // and passes the actor to UpdateAsync.
            await authorization.EnsureAsync(Actor(http), MilanorAction.ViewOperations, cancellationToken: ct);
            return await rules.GetAsync(ct);
        });
        ops.MapPut("/withdrawal-rules", (UpdateWithdrawalPolicyConfigurationRequest body, HttpContext http, IWithdrawalPolicyConfigurationService rules, CancellationToken ct)
            => rules.UpdateAsync(Actor(http), body, Context(http), ct));

        // The automation endpoints pass only the operation context, not Actor(http).
        ops.MapGet("/human-actions", (HttpContext http, IOperationsAutomationService automation, string? status, CancellationToken ct)
            => automation.ListHumanActionsAsync(string.IsNullOrWhiteSpace(status) ? null : status, Context(http), ct));
        ops.MapPost("/human-actions/{id:guid}/resolve", (Guid id, ResolveHumanActionRequest body, HttpContext http, IOperationsAutomationService automation, CancellationToken ct)
            => automation.ResolveHumanActionAsync(id, body, Context(http), ct));
        // The route id overwrites any TaskId in the body through a with-copy.
        ops.MapPost("/automation/tasks/{id:guid}/review", (Guid id, OperationsTaskReviewRequest body, HttpContext http, IOperationsAutomationService automation, CancellationToken ct)
            => automation.ReviewTaskAsync(body with { TaskId = id }, Context(http), ct));
        ops.MapPost("/automation/tasks/{id:guid}/precheck", (Guid id, HttpContext http, IOperationsAutomationService automation, CancellationToken ct)
            => automation.PrecheckDeliveryAsync(id, Context(http), ct));
        // Queued runs come back through the Map overload for AgentRunRecord.
        ops.MapPost("/automation/tasks/{id:guid}/queue-review", async (Guid id, HttpContext http, IOperationsAutomationService automation, CancellationToken ct)
            => Map(await automation.QueueReviewAsync(id, Context(http), ct)));
        ops.MapPost("/automation/tasks/{id:guid}/queue-precheck", async (Guid id, HttpContext http, IOperationsAutomationService automation, CancellationToken ct)
            => Map(await automation.QueuePrecheckAsync(id, Context(http), ct)));
        ops.MapGet("/agent-usage/summary", (HttpContext http, IOperationsAutomationService automation, CancellationToken ct)
            => automation.GetUsageSummaryAsync(Context(http), ct));
        // onlyUnassigned defaults to false and limit to 50 when the query leaves them out.
        ops.MapGet("/agent-usage/runs", (HttpContext http, IOperationsAutomationService automation, string? actorId, bool? onlyUnassigned, int? limit, CancellationToken ct)
            => automation.ListUsageAsync(Context(http), actorId, onlyUnassigned ?? false, limit ?? 50, ct));

        ops.MapGet("/business-agent/configuration", async (HttpContext http, IMilanorAuthorization authorization, IBusinessAgentConfigurationStore store, CancellationToken ct) =>
        {
            // Reading needs ViewBusinessAgentConfiguration; the shared Map leaves the stored key
            // out of the response.
            await authorization.EnsureAsync(Actor(http), MilanorAction.ViewBusinessAgentConfiguration, cancellationToken: ct);
            return Map(await store.GetAsync(ct));
        });
        // Handled by SaveConfigurationAsync below, which validates the input and merges it with
        // the stored configuration.
        ops.MapPut("/business-agent/configuration", SaveConfigurationAsync);
        ops.MapPost("/task-templates", async (TaskTemplateUpsertRequest body, HttpContext http, IMilanorAuthorization authorization, ITaskTemplateService templates,
            IOperationExecutor executor, CancellationToken ct) =>
        {
            // Creating a template needs ManageBusinessAgentConfiguration and runs through the
            // executor keyed on a hash of the body.
            await authorization.EnsureAsync(Actor(http), MilanorAction.ManageBusinessAgentConfiguration, cancellationToken: ct);
            return await executor.ExecuteAsync("CreateTaskTemplate", Actor(http), RequestHasher.Compute(body), Context(http),
                token => templates.CreateVersionAsync(body, Actor(http), token), ct);
        });

        ops.MapGet("/system-messages", (HttpContext http, ISystemMessageService messages, CancellationToken ct) => messages.ListAllAsync(Actor(http), ct));
        ops.MapPost("/system-messages", (CreateSystemMessageRequest body, HttpContext http, ISystemMessageService messages, CancellationToken ct)
            => messages.CreateAsync(Actor(http), body, ct, Context(http)));
        ops.MapPost("/system-messages/{id:guid}/deactivate", async (Guid id, HttpContext http, ISystemMessageService messages, CancellationToken ct) =>
        {
            await messages.DeactivateAsync(Actor(http), id, ct, Context(http));
            return Results.NoContent();
        });

        ops.MapGet("/platform-rewards", async (HttpContext http, IPlatformRewardService rewards, CancellationToken ct)
            => (await rewards.ListRulesAsync(Actor(http), Context(http), ct)).Select(Map));
        ops.MapPost("/platform-rewards", async (UpsertPlatformRewardRuleRequest body, HttpContext http, IPlatformRewardService rewards, CancellationToken ct)
            => Map(await rewards.UpsertRuleAsync(Actor(http), body, Context(http), ct)));
        ops.MapPost("/platform-rewards/{id:guid}/enabled", async (Guid id, SetPlatformRewardRuleEnabledRequest body, HttpContext http, IPlatformRewardService rewards, CancellationToken ct)
            => Map(await rewards.SetEnabledAsync(Actor(http), id, body.Enabled, Context(http), ct)));
        ops.MapGet("/platform-rewards/grants", async (HttpContext http, IPlatformRewardService rewards, string? eventType, string? actorId, int? page, int? pageSize, CancellationToken ct) =>
        {
            // page and pageSize default to 1 and 20 here; the service clamps them.
            var result = await rewards.ListGrantsAsync(Actor(http), eventType, actorId, page ?? 1, pageSize ?? 20, Context(http), ct);
            // Copies each grant field by field, with today's total and the daily cap carried
            // alongside.
            return new PlatformRewardGrantPageResponse(result.Items.Select(grant => new PlatformRewardGrantResponse(grant.Id, grant.RuleId, grant.EventType,
                grant.RuleTitle, grant.ActorId, grant.TaskId, grant.Amount, grant.Currency, grant.GrantedAt)).ToArray(),
                result.Total, result.Page, result.PageSize, result.TodayTotal, result.DailyCap);
        });
    }

    /// <summary>
    /// Saves the model route and prompts. A new API key is stored protected; an empty one keeps the
    /// stored key unless ClearApiKey asks to drop it.
    /// </summary>
    private static async Task<BusinessAgentConfigurationResponse> SaveConfigurationAsync(BusinessAgentConfigurationRequest body, HttpContext http,
        IMilanorAuthorization authorization, IBusinessAgentConfigurationStore store, IBusinessAgentSecretProtector protector,
        IOperationExecutor executor, CancellationToken ct)
    {
        var actor = Actor(http);
        await authorization.EnsureAsync(actor, MilanorAction.ManageBusinessAgentConfiguration, cancellationToken: ct);
        // A missing Server section is refused with ArgumentException before anything is read or
        // stored.
        var route = body.Server ?? throw new ArgumentException("请填写模型服务配置。");
        // Since && binds tighter than ||, this reads as a non-blank BaseUrl that is not an
        // absolute URI, or a timeout outside 5..300. A blank BaseUrl passes, and a timeout of 4 or
        // 301 fails whatever the address.
        if (!string.IsNullOrWhiteSpace(route.BaseUrl) && !Uri.TryCreate(route.BaseUrl.Trim(), UriKind.Absolute, out var baseUri)
            || route.TimeoutSeconds is < 5 or > 300)
            throw new BusinessAgentConfigurationException("模型服务地址需为完整的 http(s) 地址，超时为 5-300 秒。");
        // The store read and write both run inside the executor, under a hash of the whole body.
        return await executor.ExecuteAsync("SaveBusinessAgentConfiguration", actor, RequestHasher.Compute(body), Context(http), async token =>
        {
            var current = await store.GetAsync(token);
            // ClearApiKey wins and stores null. Otherwise a blank or all-whitespace ApiKey keeps
            // the current protected value, and a non-blank one is trimmed and protected before it
            // is stored.
            var apiKey = route.ClearApiKey ? null
                : string.IsNullOrWhiteSpace(route.ApiKey) ? current.Configuration.ProtectedApiKey : protector.Protect(route.ApiKey.Trim());
            // A null provider becomes openai_compatible, and a null address or model becomes
            // empty; prompts are built from the request together with the currently stored
            // prompts.
            var configuration = new BusinessAgentConfiguration(route.Provider?.Trim() ?? "openai_compatible", route.BaseUrl?.Trim() ?? "",
                route.Model?.Trim() ?? "", route.TimeoutSeconds, apiKey, BusinessAgentPromptSet.FromRequest(body.Prompts, current.Configuration.Prompts));
            // The body's ExpectedRevision goes to SaveAsync along with the new configuration and
            // the actor.
            return Map(await store.SaveAsync(configuration, actor, body.ExpectedRevision, token));
        }, ct);
    }

    public static BusinessAgentConfigurationResponse Map(BusinessAgentConfigurationSnapshot snapshot)
    {
        var configuration = snapshot.Configuration;
        // Copies only whether a protected key exists, never the key itself.
        return new BusinessAgentConfigurationResponse(
            new BusinessAgentRouteConfigurationResponse(configuration.Provider, configuration.BaseUrl, configuration.Model,
                configuration.TimeoutSeconds, configuration.ProtectedApiKey is not null, configuration.IsConfigured),
            BusinessAgentPromptSet.ToResponse(configuration.Prompts), snapshot.Revision, snapshot.UpdatedAt);
    }

    private static ActorPermissionResponse Map(ActorPermissionRecord record) => new(record.ActorId, record.Permission, record.Granted);

    private static PlatformRewardRuleResponse Map(PlatformRewardRuleRecord rule)
        => new(rule.Id, rule.EventType, rule.Amount, rule.Currency, rule.Title, rule.Enabled, rule.PerActorLimit, rule.CreatedAt, rule.UpdatedAt);

    /// <summary>
    /// Copies every run field, including the lease, attempt and heartbeat data.
    /// </summary>
    private static AgentRunResponse Map(AgentRunRecord run)
        => new(run.Id, run.TaskId, run.AgentType, run.Status, run.InputJson, run.ResultJson, run.CreatedAt, run.StartedAt, run.CompletedAt,
            run.Failure, run.LeaseOwner, run.LeaseUntil, run.Attempts, run.TokenBudget, run.ExpiresAt, run.LastHeartbeatAt, run.AttemptToken);
}

/// <summary>Keeps the model route's API key encrypted at rest with ASP.NET Core data protection.</summary>
public sealed class DataProtectionSecretProtector(IDataProtectionProvider provider) : IBusinessAgentSecretProtector
{
    /// <summary>
    /// The purpose string isolates this protector: only a protector with the same purpose and key
    /// ring can unprotect what it produces.
    /// </summary>
    private readonly IDataProtector _protector = provider.CreateProtector("BraneRen.Milanor.BusinessAgent.ApiKey");

    public string Protect(string value) => _protector.Protect(value);

    /// <summary>
    /// Throws a CryptographicException when the payload was not produced by a matching protector.
    /// </summary>
    public string Unprotect(string value) => _protector.Unprotect(value);
}
