/*
 * Checks a task draft against the published template for its type and then publishes it.
 * ValidateAsync records most problems as issues instead of throwing. It also normalizes the draft:
 * it trims text, pins the template key and version, and rewrites date ranges into a standard form.
 * It test-builds a domain task to compute escrow, collects risk flags and hashes the normalized
 * draft. PublishAsync runs validation again and requires the caller's hash to equal the fresh one.
 * That way, a draft that was confirmed earlier cannot be published once the draft or its template
 * has changed.
 */
using System.Globalization;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class TaskDraftService
{
    private readonly ITaskTemplateService templates;
    private readonly ITaskService tasks;
    private readonly IMilanorAuthorization authorization;
    private readonly TimeProvider clock;

    public TaskDraftService(ITaskTemplateService templates, ITaskService tasks, IMilanorAuthorization authorization, TimeProvider clock)
    { this.templates = templates; this.tasks = tasks; this.authorization = authorization; this.clock = clock; }

    public async Task<TaskDraftValidationResponse> ValidateAsync(TaskDraftRequest request, OperationContext context, CancellationToken cancellationToken)
    {
        await authorization.EnsureAsync(context.ActorId, MilanorAction.CreateTask, null, cancellationToken);
        var issues = new List<DraftValidationIssue>();
        // Apart from the permission check, a missing template is the only draft problem that
        // throws; every other problem becomes an issue.
        var template = await templates.GetPublishedAsync(request.TaskTypeKey, cancellationToken)
            ?? throw new DomainValidationException("任务类型不存在或未发布，请刷新任务模板。");
        // A null version id is accepted and is replaced by the current template id in the
        // normalized draft.
        if (request.TaskTemplateVersionId is not null && request.TaskTemplateVersionId != template.Id)
            issues.Add(new("taskTemplateVersionId", "任务模板已更新，请使用当前版本重新确认草案。"));
        if (request.TimeZoneId is not ("Asia/Shanghai" or "UTC"))
            issues.Add(new("timeZoneId", "Demo 支持 Asia/Shanghai 或 UTC；时间字段请使用完整日期与时区偏移。"));
        // The currency is checked only when a reward amount is given.
        if (request.RewardAmount is not null && request.RewardCurrency != "CNY")
            issues.Add(new("rewardCurrency", "Demo 余额以 CNY 记账，暂不支持其他币种托管。"));
        // Keys are matched ignoring case, so "Budget" in the JSON meets the schema key "budget".
        // This copy is the one the date-range rewrite below updates.
        var values = new Dictionary<string, JsonElement>(TaskTemplateValidation.ReadValues(request.RequirementsJson), StringComparer.OrdinalIgnoreCase);
        foreach (var issue in TaskTemplateValidation.EvaluateMissingFields(template.Schema, values)) issues.Add(new(issue, "请补充任务模板要求的字段。"));
        // "modality" is always allowed on top of the schema's own field keys.
        var allowed = template.Schema.Fields.Select(item => item.Key).Append("modality").ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in values.Keys.Where(key => !allowed.Contains(key))) issues.Add(new(key, "字段不属于当前任务模板。"));
        foreach (var field in template.Schema.Fields.Where(item => values.ContainsKey(item.Key)))
        {
            var value = values[field.Key];
            // Objects and arrays are accepted only for multi_choice and date_time_range fields.
            if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array && field.InputType is not ("multi_choice" or "date_time_range"))
                issues.Add(new(field.Key, "字段需要一个文本或数值。"));
            // The value's text form is parsed with NumberStyles.Number and the invariant culture.
            // So "1,200" parses as 1200, while "-3" and "abc" both add an issue.
            if (field.InputType is "number" or "money" or "people_count" && (!decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) || number < 0))
                issues.Add(new(field.Key, "请填写有效的非负数值。"));
            // The value must exactly match either an option's value or its label. A field with no
            // options accepts anything.
            if (field.InputType == "single_choice" && field.Options is { Count: > 0 } && !field.Options.Any(item => item.Value == value.ToString() || item.Label == value.ToString()))
                issues.Add(new(field.Key, "请选择当前模板允许的选项。"));
            if (field.InputType == "date_time_range")
            {
                // A window that parses is stored back as one string of the start and end in
                // round-trip ("O") format, so the requirements JSON and the draft hash carry this
                // standard form.
                if (!TaskMatching.TryParseTimeWindow(value.ToString(), out var start, out var end, request.TimeZoneId))
                    issues.Add(new(field.Key, "请使用完整的起止日期与时间。"));
                else
                    values[field.Key] = JsonSerializer.SerializeToElement($"{start:O} 至 {end:O}");
            }
        }
        // The normalized draft is built after the rewrite above, so RequirementsJson holds the
        // standardized values.
        var normalized = request with
        {
            Title = request.Title?.Trim() ?? "", Description = request.Description?.Trim() ?? "", TaskTypeKey = template.Key, TaskTemplateVersionId = template.Id,
            RequirementsJson = JsonSerializer.Serialize(values), DeliverySpecJson = TaskTemplateValidation.NormalizeDeliverySpec(request.DeliverySpecJson, template.Schema.Delivery)
        };
        // Escrow stays 0 when the domain rejects the draft.
        decimal escrow = 0;
        try
        {
            // The task is built only to run the domain rules and the escrow calculation; it is
            // never saved. Its rule violations are added to the issues under the key "draft".
            var task = BraneRen.Milanor.Domain.MilanorTask.Create(Guid.NewGuid(), context.ActorId, normalized.Title, normalized.Description, clock.GetUtcNow(),
                normalized.RewardAmount, normalized.RewardCurrency, normalized.TaskTypeKey, template.Id, normalized.RequirementsJson, normalized.DeliverySpecJson,
                TaskService.ToDomain(normalized.ClaimPolicy), normalized.RewardPolicy is null ? null : TaskService.ToDomain(normalized.RewardPolicy));
            escrow = TaskService.CalculateEscrow(task);
        }
        catch (DomainValidationException ex) { issues.Add(new("draft", ex.Message)); }
        var flags = BusinessAgentRiskPolicy.DeterministicRiskFlags([normalized.Title, normalized.Description, normalized.RequirementsJson, normalized.DeliverySpecJson]);
        // The draft is valid only with no issues. Human review is required when any risk flag is
        // raised or the caller asked for it.
        return new(issues.Count == 0, normalized, RequestHasher.Compute(normalized), issues, flags, flags.Count > 0 || request.RequestHumanReview, escrow, "desktop-demo-1");
    }

    public async Task<PublishTaskDraftResponse> PublishAsync(PublishTaskDraftRequest request, OperationContext context, CancellationToken cancellationToken)
    {
        // Confirmation and the idempotency key are checked before any validation work.
        if (!request.UserConfirmed) throw new DomainValidationException("请先确认完整草案、托管金额和交付约定。");
        if (string.IsNullOrWhiteSpace(context.IdempotencyKey)) throw new DomainValidationException("发布任务必须携带稳定的 Idempotency-Key。");
        var validation = await ValidateAsync(request.Draft, context, cancellationToken);
        if (!validation.IsValid) throw new DomainValidationException(string.Join("；", validation.Issues.Select(item => item.Message)));
        // A mismatch means the draft, or the template behind it, changed after the caller saw the
        // hash.
        if (request.DraftHash != validation.DraftHash) throw new DomainValidationException("草案或模板已变化，请重新检查并确认。");
        var task = await tasks.CreateAsync(ToCreateRequest(validation, context.ActorId), cancellationToken, context);
        // The task is created in both cases; only the status string returned depends on the human
        // review flag.
        return new(validation.RequiresHumanReview ? "manual_review" : "published", task);
    }

    /// <summary>
    /// The sixth argument and the last argument are always opposites, both taken from
    /// RequiresHumanReview.
    /// </summary>
    public static CreateTaskRequest ToCreateRequest(TaskDraftValidationResponse validation, string actorId)
    {
        var draft = validation.Draft;
        return new CreateTaskRequest(actorId, draft.Title, draft.Description, draft.RewardAmount, draft.RewardCurrency, !validation.RequiresHumanReview,
            draft.TaskTypeKey, draft.TaskTemplateVersionId, draft.RequirementsJson, draft.DeliverySpecJson, draft.ClaimPolicy, draft.RewardPolicy, validation.RequiresHumanReview);
    }
}
