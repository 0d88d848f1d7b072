/*
 * Handles a supplier's assistant request along one of three paths: a selected task is shown or
 * claimed, a cursor continues a paged search with criteria the client sends back, or a free-text
 * message is analyzed by the conversation assistant into fields and search conditions before the
 * first search. Each path first checks that the caller is the context's actor and resolves a
 * session id. Search pages list which service, location and time criteria are still missing and
 * turn them into optional input steps. Shown or claimed tasks return a checklist built from fixed
 * items plus the task's required deliverables.
 */
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class SupplierAssistantService : ISupplierAssistantService
{
    private readonly IConversationAssistant _assistant;
    private readonly ITaskSearchService _searchService;
    private readonly ITaskService _taskService;
    /// <summary>
    /// Optional; when null, ApplyToPage receives a null memory.
    /// </summary>
    private readonly AssistantMemoryContext? _memoryContext;

    public SupplierAssistantService(
        IConversationAssistant assistant,
        ITaskSearchService searchService,
        ITaskService taskService,
        AssistantMemoryContext? memoryContext = null)
    {
        _assistant = assistant;
        _searchService = searchService;
        _taskService = taskService;
        _memoryContext = memoryContext;
    }

    /// <summary>
    /// Sent as the template schema so the assistant extracts these keys; only service is marked
    /// required, and service, location and time_window match the keys MissingCriteria checks.
    /// </summary>
    private static readonly string SupplierSchema = """
        {
          "modality": "hybrid",
          "fields": [
            {"key":"service","label":"想做的工作","inputType":"textarea","required":true},
            {"key":"location","label":"服务区域","inputType":"location","required":false},
            {"key":"time_window","label":"可用时间","inputType":"date_time_range","required":false},
            {"key":"participant_count","label":"可参与人数","inputType":"people_count","required":false},
            {"key":"reward_preference","label":"奖励偏好","inputType":"money","required":false}
          ]
        }
        """;

    public async Task<SupplierAssistantResponse> HandleAsync(
        string actorId,
        SupplierAssistantRequest request,
        OperationContext context,
        CancellationToken cancellationToken)
    {
        // Acting on behalf of another actor is rejected before any session, search or task work.
        if (!string.Equals(actorId, context.ActorId, StringComparison.Ordinal))
        {
            throw new ForbiddenOperationException(context.ActorId, MilanorAction.ViewTask);
        }
        // Fallback order is SessionId, then ConversationId, then a new GUID in "N" format (32 hex
        // digits, no dashes); e.g. a blank SessionId with ConversationId " abc " yields "abc" for
        // both ids.
        var sessionId = NormalizeSessionId(request.SessionId) ?? NormalizeSessionId(request.ConversationId) ?? Guid.NewGuid().ToString("N");
        var conversationId = NormalizeSessionId(request.ConversationId) ?? sessionId;

        // A selected task takes precedence over a cursor or a message.
        if (request.SelectedTaskId.HasValue) return await HandleSelectedTaskAsync(sessionId, actorId, request, context, cancellationToken);

        SupplierSearchCriteria searchCriteria;
        // Continuing a page skips analysis entirely, so the client must echo the
        // ContinuationCriteria from the previous response.
        if (request.Cursor is not null)
        {
            searchCriteria = request.ContinuationCriteria ?? throw new DomainValidationException("继续查找任务需要原筛选条件。");
            return await SearchPageAsync(sessionId, searchCriteria, request.Cursor, context, cancellationToken);
        }

        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw new DomainValidationException("请输入你的需求描述。");
        }

        var assistantHistory = TaskIntakeHistory.Merge(null, request.History, 24);
        var analysis = await _assistant.AnalyzeAsync(new ConversationAnalysisRequest(request.Message, request.InferenceRoute, conversationId, assistantHistory, TemplateSchemaJson: SupplierSchema, Purpose: "supplier_discovery"), cancellationToken);
        // A null extraction becomes an empty case-insensitive map, which leads to the larger first
        // page in SearchPageAsync.
        var criteria = analysis.ExtractedFields ?? new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Query stays empty; search relies on conditions, preferring the assistant's own
        // conditions and building them from the extracted fields only when it returned none.
        searchCriteria = new SupplierSearchCriteria(
            Query: string.Empty,
            TaskTypeKey: analysis.TaskTypeKey,
            Modality: analysis.Modality,
            ExtractedFields: criteria,
            Conditions: analysis.SearchConditions is { Count: > 0 }
                ? analysis.SearchConditions
                : BuildSearchConditions(criteria, analysis.Modality));
        return await SearchPageAsync(sessionId, searchCriteria, null, context, cancellationToken);
    }

    private async Task<SupplierAssistantResponse> SearchPageAsync(
        string sessionId,
        SupplierSearchCriteria searchCriteria,
        string? cursor,
        OperationContext context,
        CancellationToken cancellationToken)
    {
        // This fallback map uses the default case-sensitive comparer, unlike the one built in
        // HandleAsync.
        var criteria = searchCriteria.ExtractedFields ?? new Dictionary<string, JsonElement>();
        var missing = MissingCriteria(criteria, searchCriteria.Modality);
        // Page size is 10 when no criteria are known and 5 otherwise.
        var search = await _searchService.SearchAsync(new TaskSearchRequest(searchCriteria.Query, criteria.Count == 0 ? 10 : 5, cursor, searchCriteria), cancellationToken, context);
        // "no_matches" is returned only when the page is empty and no further cursor exists; the
        // wording depends on whether criteria are still missing.
        if (search.Items.Count == 0 && search.NextCursor is null)
            return new SupplierAssistantResponse(sessionId, "no_matches", missing.Count > 0 ? "目前还没有可接的任务。有新任务会通知你，也可以稍后再来看看。" : "按这些条件暂时没有找到任务，可以放宽区域或时间再试一次。", BuildInteractionSteps(missing), criteria, [], search.NextCursor, SelectedTask: null, Task: null, Checklist: []);
        // Memory preferences are applied only to pages that have items or a next cursor.
        search = BusinessMemoryPreferences.ApplyToPage(search, _memoryContext?.Memory, criteria, searchCriteria.TaskTypeKey);
        // The message has three cases: an empty page with a cursor invites continuing; missing
        // criteria frame the items as recent tasks and name the labels to add; otherwise the count
        // of matching tasks is reported.
        return new SupplierAssistantResponse(sessionId, "matches", search.Items.Count == 0 ? "本页没有符合条件的任务，可以继续查找。" : missing.Count > 0 ? $"这是最近发布的 {search.Items.Count} 个任务。想缩小范围的话，可以补充{BuildMissingLabels(missing)}。" : $"我找到 {search.Items.Count} 个可能适合你的任务。你可以先查看详情，确认后我再帮你接取。", BuildInteractionSteps(missing), criteria, search.Items, search.NextCursor, SelectedTask: null, Task: null, Checklist: [], ContinuationCriteria: search.ContinuationCriteria);
    }

    private async Task<SupplierAssistantResponse> HandleSelectedTaskAsync(
        string sessionId,
        string actorId,
        SupplierAssistantRequest request,
        OperationContext context,
        CancellationToken cancellationToken)
    {
        // Without a claim confirmation the task is first tried as one the supplier already has; a
        // ForbiddenOperationException means it is not, and control falls through to the candidate
        // lookup, while any other exception propagates.
        if (!request.ConfirmClaim)
        {
            try
            {
                var existing = await _taskService.GetSupplierTaskAsync(request.SelectedTaskId!.Value, cancellationToken, context);
                return new SupplierAssistantResponse(sessionId, "working", "这是你已经接取的任务。我可以继续按清单提醒交付要求和需要准备的证据。", [], new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase), [], NextCursor: null, SelectedTask: existing, Task: existing, Checklist: BuildChecklist(existing));
            }
            catch (ForbiddenOperationException) { }
        }
        // The candidate is loaded both for previewing and for claiming.
        var candidate = await _taskService.GetCandidateAsync(request.SelectedTaskId!.Value, cancellationToken, context);
        if (request.ConfirmClaim)
        {
            // The claim is issued with the candidate's id and the caller's actor id.
            var claimed = await _taskService.ClaimAsync(candidate.Id, new ClaimTaskRequest(actorId), cancellationToken, context);
            return new SupplierAssistantResponse(sessionId, "claimed", "任务已接取，现在就可以开始执行。我已经整理好任务清单、交付要求和需要准备的证据；完成后提交交付物，再由需求方确认验收。", [], new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase), [], NextCursor: null, SelectedTask: claimed, Task: claimed, Checklist: BuildChecklist(claimed));
        }

        // Preview only: the candidate is returned as SelectedTask while Task stays null until the
        // claim is confirmed.
        return new SupplierAssistantResponse(sessionId, "awaiting_claim_confirmation", $"这是“{candidate.Title}”。请确认任务地点、时间、交付要求和验收方式后，再确认是否接取。", [], new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase), [], NextCursor: null, SelectedTask: candidate, Task: null, Checklist: BuildChecklist(candidate));
    }

    private static IReadOnlyList<string> MissingCriteria(IReadOnlyDictionary<string, JsonElement> criteria, string? modality)
    {
        var missing = new List<string>();
        // Any one of service, goal or task counts as the work description.
        if (!HasValue(criteria, "service") && !HasValue(criteria, "goal") && !HasValue(criteria, "task")) missing.Add("service");
        // Location is needed unless modality is "online" in any casing; a null modality counts as
        // not online.
        if (!string.Equals(modality, "online", StringComparison.OrdinalIgnoreCase) && !HasValue(criteria, "location")) missing.Add("location");
        if (!HasValue(criteria, "time_window") && !HasValue(criteria, "time") && !HasValue(criteria, "available_time")) missing.Add("time_window");
        return missing;
    }

    /// <summary>
    /// A key counts as present only if its JSON value is neither null nor undefined and its string
    /// form is not blank, so "" or "  " is treated as missing.
    /// </summary>
    private static bool HasValue(IReadOnlyDictionary<string, JsonElement> criteria, string key) =>
        criteria.TryGetValue(key, out var value) && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined && !string.IsNullOrWhiteSpace(value.ToString());

    private static string BuildQuestion(ConversationAnalysisResponse analysis, IReadOnlyList<string> missing)
    {
        if (!string.IsNullOrWhiteSpace(analysis.FollowUpQuestion)) return analysis.FollowUpQuestion!;
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["service"] = "你想做哪类工作",
            ["location"] = "你希望在哪个区域接单",
            ["time_window"] = "你什么时候方便完成"
        };
        return "为了帮你找到合适的任务，还需要确认：" + string.Join("、", missing.Select(field => labels[field])) + "。";
    }

    private static IReadOnlyList<InteractionStep> BuildInteractionSteps(IReadOnlyList<string> missing)
    {
        var definitions = new Dictionary<string, (string Question, string InputType)>(StringComparer.OrdinalIgnoreCase)
        {
            ["service"] = ("想做的工作", "textarea"),
            ["location"] = ("服务区域", "location"),
            ["time_window"] = ("可用时间", "date_time_range")
        };
        // Each missing field becomes a non-required step with id "supplier-{field}"; definitions
        // are indexed directly, so only the three keys MissingCriteria can emit are valid here.
        return missing.Select(field => new InteractionStep(
            $"supplier-{field}",
            field,
            definitions[field].InputType,
            $"想缩小范围可以补充{definitions[field].Question}。",
            [],
            false,
            false,
            null)).ToArray();
    }

    private static string BuildMissingLabels(IReadOnlyList<string> missing)
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["service"] = "工作内容",
            ["location"] = "服务区域",
            ["time_window"] = "可用时间"
        };
        // Unknown keys fall back to the key itself instead of throwing.
        return string.Join("、", missing.Select(field => labels.GetValueOrDefault(field, field)));
    }

    /// <summary>
    /// Every extracted field with a non-null, non-blank value becomes a "contains" condition
    /// sourced from "conversation".
    /// </summary>
    private static IReadOnlyList<SupplierSearchCondition> BuildSearchConditions(IReadOnlyDictionary<string, JsonElement> criteria, string? modality) =>
        criteria.Where(entry => entry.Value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            .Select(entry => new SupplierSearchCondition(entry.Key, "contains", entry.Value.ToString(), SearchHardness(entry.Key, modality), "conversation"))
            .Where(condition => !string.IsNullOrWhiteSpace(condition.Value))
            .ToArray();

    /// <summary>
    /// Location is soft for online work but hard otherwise; e.g. location with modality "online"
    /// gives "soft", with "offline" gives "hard", and service always gives "soft". The switch
    /// itself matches field names case-sensitively.
    /// </summary>
    private static string SearchHardness(string field, string? modality) => string.Equals(field, "location", StringComparison.OrdinalIgnoreCase) && string.Equals(modality, "online", StringComparison.OrdinalIgnoreCase) ? "soft" : field switch
    {
        "modality" or "location" or "time_window" or "time" => "hard",
        "participant_count" or "asset_kind" or "format" => "hard",
        _ => "soft"
    };

    private static string? NormalizeSessionId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        // The limit is checked after trimming, so surrounding whitespace does not count.
        if (normalized.Length > 256)
        {
            throw new DomainValidationException("会话 id 不能超过 256 个字符。");
        }

        return normalized;
    }

    private static IReadOnlyList<SupplierChecklistItem> BuildChecklist(TaskResponse task)
    {
        // The three fixed items come first, so they win over deliverables sharing a key.
        var checklist = new List<SupplierChecklistItem>
        {
            new("engagement_confirmation", "确认任务目标、时间、地点和验收条件", "engagement_confirmation", true),
            new("task_context", "确认任务目标、地点和时间", "task_context", true),
            new("acceptance_criteria", "按照需求方验收标准准备交付", "acceptance_criteria", true)
        };
        // A null delivery spec yields no extra items.
        var deliverySpec = TaskTemplateValidation.ReadDeliverySpec(task.DeliverySpecJson) ?? Array.Empty<TaskTemplateDelivery>();
        checklist.AddRange(deliverySpec
            .Where(item => item.Required)
            .Select(item => new SupplierChecklistItem(item.Key, item.Label, item.Kind, true, item.ValidationJson)));
        // Keys are deduplicated case-insensitively, keeping the first item in its original order;
        // e.g. a deliverable keyed "Acceptance_Criteria" is dropped in favour of the fixed item.
        return checklist
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }
}
