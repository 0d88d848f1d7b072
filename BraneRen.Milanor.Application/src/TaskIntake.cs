/*
 * Turns a user's free-text task description into template field values, one message at a time,
 * over a run kept in a store. AnalyzeAsync loads or starts a run, picks a published template, and
 * asks the conversation assistant to extract values. It then merges those values with the ones
 * already saved and works out which required fields are still missing. It saves the updated run
 * with the user's turn, then decides whether the task is ready or which clarifying question to ask
 * next. The helpers below handle run lookup, the template context sent to the model, field
 * filtering and merging, and the per-field prompts.
 */
using System.Linq;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Pairs a field's key and label with a match kind, a hard flag and optional template options.
/// </summary>
public sealed record FieldMatchRule(
    string Key,
    string Label,
    MatchKind Kind,
    bool IsHard,
    IReadOnlyList<TemplateOption>? Options = null);


/// <summary>
/// Depends on four injected services; the fields below are only copies of the constructor
/// parameters.
/// </summary>
public sealed class TaskIntakeService(
    ITaskTemplateService templateService,
    ITaskIntakeRunStore runStore,
    IConversationAssistant assistant,
    TimeProvider timeProvider) : ITaskIntakeService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads for the stored values, delivery
    /// spec and template context.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // The risk check reads Chinese keywords, so its copy of the values keeps Chinese unescaped.
    private static readonly JsonSerializerOptions RiskContextJsonOptions = new(JsonOptions) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private ITaskTemplateService _templateService = templateService;

    private ITaskIntakeRunStore _runStore = runStore;

    private IConversationAssistant _assistant = assistant;

    private TimeProvider _timeProvider = timeProvider;

    /// <summary>
    /// The actor must be signed in and the message non-blank; both checks throw
    /// DomainValidationException before any store or model call.
    /// </summary>
    public async Task<TaskIntakeResponse> AnalyzeAsync(string actorId, TaskIntakeRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(actorId))
        {
            throw new DomainValidationException("请先登录。");
        }

        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw new DomainValidationException("请输入任务描述。");
        }

        TaskIntakeRunRecord run = await LoadOrCreateRunAsync(actorId, request, cancellationToken);
        // Request key wins, then the run's saved key, then "generic"; for example, a blank request
        // key on a run saved as "translation" resolves to "translation".
        string taskTypeKey = string.IsNullOrWhiteSpace(request.TaskTypeKey) ? run.TaskTypeKey ?? "generic" : request.TaskTypeKey;
        // An unpublished key falls back to the generic template, and the call fails only if that
        // is missing too.
        TaskTemplateResponse template = await _templateService.GetPublishedAsync(taskTypeKey, cancellationToken)
            ?? await _templateService.GetPublishedAsync("generic", cancellationToken)
            ?? throw new DomainValidationException("A published task template is required.");
        // Stored turns are merged with client-sent history, with 24 passed to the merge.
        IReadOnlyList<ConversationTurn> history = TaskIntakeHistory.Merge(run.Turns, request.History, 24);
        string templateContextJson = await BuildTemplateContextAsync(request, run, template, cancellationToken);
        // The conversation id prefers the run's, then the request's, then the run id as 32 hex
        // digits, so every call on one run shares a thread.
        ConversationAnalysisResponse analysis = await _assistant.AnalyzeAsync(new ConversationAnalysisRequest(
            request.Message,
            request.InferenceRoute ?? "server",
            run.ConversationId ?? request.ConversationId ?? run.Id.ToString("N"),
            history,
            template.Key,
            templateContextJson,
            "task_intake"), cancellationToken);

        // The model may pick the template only while the run has no task type yet; a suggested key
        // with no published template keeps the current one.
        if (string.IsNullOrWhiteSpace(run.TaskTypeKey)
            && !string.IsNullOrWhiteSpace(analysis.TaskTypeKey)
            && !string.Equals(analysis.TaskTypeKey, template.Key, StringComparison.OrdinalIgnoreCase))
        {
            TaskTemplateResponse? resolvedTemplate = await _templateService.GetPublishedAsync(analysis.TaskTypeKey, cancellationToken);

            if (resolvedTemplate is not null)
            {
                template = resolvedTemplate;
            }
        }

        // Extracted values are cut to the chosen template's fields, so a mid-call template switch
        // drops keys from the old one.
        IReadOnlyDictionary<string, JsonElement> extracted = FilterExtractedFields(analysis.ExtractedFields, template.Schema.Fields);
        // Missing fields are judged on saved values overlaid with new ones, so a field answered in
        // an earlier turn still counts as filled.
        IReadOnlyList<string> missing = TaskTemplateValidation.EvaluateMissingFields(
            template.Schema,
            MergeValues(TaskTemplateValidation.ReadValues(run.ValuesJson), extracted));
        extracted = MergeValues(TaskTemplateValidation.ReadValues(run.ValuesJson), extracted);
        var interactionSteps = BuildInteractionSteps(template.Schema, missing, analysis.InteractionSteps);

        string valuesJson = JsonSerializer.Serialize(extracted, JsonOptions);
        string deliveryJson = NormalizeDeliverySpec(analysis.DeliverySpecJson, template.Schema.Delivery);
        // The risk check sees the message, the unescaped values, the delivery spec, template key
        // and modality as newline-joined text.
        string riskContext = string.Join(
            "\n",
            request.Message, JsonSerializer.Serialize(extracted, RiskContextJsonOptions), deliveryJson, template.Key, template.Schema.Modality);
        bool requiresReview = BusinessAgentRiskPolicy.RequiresHumanReview(
            analysis,
            [riskContext]);
        // Auto-publish needs all three: the model offers the task, nothing is missing, and the
        // risk policy asks for no human review.
        ConversationAnalysisResponse normalizedAnalysis = analysis with
        {
            NeedsHumanReview = requiresReview,
            RiskFlags = BusinessAgentRiskPolicy.EffectiveRiskFlags(
                analysis,
                [riskContext]),
            CanAutoPublish = analysis.ShouldOfferTask && missing.Count == 0 && !requiresReview
        };
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // Status follows only the missing list, not the review result, and Version grows by one
        // per call from the loaded value.
        TaskIntakeRunRecord updatedRun = run with
        {
            TaskTypeKey = template.Key,
            TaskTemplateVersionId = template.Id,
            Status = missing.Count == 0 ? "ReadyForDraft" : "CollectingRequirements",
            ValuesJson = valuesJson,
            MissingFields = missing,
            UpdatedAt = now,
            Version = run.Version + 1
        };
        // The run and trimmed user turn are saved before the topic-switch check, so the extra
        // model call below does not change what is stored.
        await _runStore.SaveAsync(updatedRun, new ConversationTurn("user", request.Message.Trim()), cancellationToken);

        bool canProceed = normalizedAnalysis.CanAutoPublish;
        // Prior turns come from the loaded run, so a new run never triggers the topic or intent
        // confirmations.
        bool hasPriorTurns = run.Turns is not null && run.Turns.Count > 0;
        string decision = canProceed ? "ready" : "needs_clarification";
        string? confirmationQuestion = null;
        bool? topicChanged = normalizedAnalysis.TopicChanged;
        decimal? intentConfidence = normalizedAnalysis.IntentConfidence;

        // A second, "topic_switch" call without template context runs only when earlier turns
        // exist, the first answer gave no topic signal, and the task cannot proceed yet.
        if (hasPriorTurns && topicChanged == null && !canProceed)
        {
            ConversationAnalysisResponse secondary = await _assistant.AnalyzeAsync(new ConversationAnalysisRequest(
                request.Message,
                request.InferenceRoute ?? "server",
                run.ConversationId ?? request.ConversationId ?? run.Id.ToString("N"),
                history,
                template.Key,
                null,
                "topic_switch"), cancellationToken);
            topicChanged = secondary.TopicChanged;
            // The first call's confidence is kept when present; the second fills it only if it was
            // null.
            intentConfidence ??= secondary.IntentConfidence;
        }

        // A topic switch takes precedence over low confidence; for example, topicChanged false
        // with confidence 0.4 gives "confirm_intent", while topicChanged true gives
        // "confirm_topic_switch" whatever the confidence.
        if (!canProceed)
        {
            if (hasPriorTurns && topicChanged == true)
            {
                decision = "confirm_topic_switch";
                confirmationQuestion = "你刚才说的像是另一件任务。要继续补充当前这个任务，还是另起一个新任务？";
            }
            else if (hasPriorTurns && intentConfidence is { } confidence && confidence < 0.5m)
            {
                decision = "confirm_intent";
                confirmationQuestion = "我不太确定你是想继续补充当前任务，还是想说别的事情，可以确认一下吗？";
            }
        }

        // The question shown is the confirmation prompt if any, else the first missing field's
        // prompt, else the model's own follow-up.
        return new TaskIntakeResponse(
            updatedRun.Id,
            decision,
            template,
            extracted,
            missing,
            interactionSteps,
            confirmationQuestion ?? interactionSteps.FirstOrDefault()?.Question ?? normalizedAnalysis.FollowUpQuestion,
            valuesJson,
            deliveryJson,
            normalizedAnalysis with
            {
                TaskTypeKey = template.Key,
                Modality = template.Schema.Modality,
                CanAutoPublish = canProceed,
                MissingFields = missing
            });
    }

    /// <summary>
    /// Reuses a stored run only when IntakeRunId parses as a Guid and the store returns it for this
    /// actor; otherwise it returns a fresh, unsaved run with status "Active", empty values "{}" and
    /// version 0.
    /// </summary>
    private async Task<TaskIntakeRunRecord> LoadOrCreateRunAsync(
        string actorId,
        TaskIntakeRequest request,
        CancellationToken cancellationToken)
    {
        string? requestedConversationId = NormalizeConversationId(request.ConversationId);

        if (Guid.TryParse(request.IntakeRunId, out Guid runId))
        {
            TaskIntakeRunRecord? existing = await _runStore.GetAsync(runId, actorId, cancellationToken);

            if (existing is not null)
            {
                // A run tied to one conversation cannot be continued from another; the check
                // applies only when both ids are present.
                if (requestedConversationId is not null
                    && existing.ConversationId is not null
                    && !string.Equals(requestedConversationId, existing.ConversationId, StringComparison.Ordinal))
                {
                    throw new DomainValidationException("这次任务解析属于其他会话。");
                }

                // A run that already has a task type cannot be continued under a different one,
                // compared case-insensitively after trimming.
                if (!string.IsNullOrWhiteSpace(request.TaskTypeKey)
                    && existing.TaskTypeKey is not null
                    && !string.Equals(request.TaskTypeKey.Trim(), existing.TaskTypeKey, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DomainValidationException("这次任务解析属于其他任务类型。");
                }

                // A run with no conversation id adopts the requested one; an existing id is never
                // replaced.
                return existing with
                {
                    ConversationId = existing.ConversationId ?? requestedConversationId
                };
            }
        }

        DateTimeOffset now = _timeProvider.GetUtcNow();

        return new TaskIntakeRunRecord(
            Guid.NewGuid(),
            actorId,
            request.TaskTypeKey,
            null,
            "Active",
            "{}",
            [],
            now,
            now,
            0,
            Turns: null,
            ConversationId: requestedConversationId);
    }

    /// <summary>
    /// Blank ids become null; others are trimmed and rejected above 256 characters.
    /// </summary>
    private static string? NormalizeConversationId(string? conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return null;
        }

        string trimmed = conversationId.Trim();

        if (trimmed.Length > 256)
        {
            throw new DomainValidationException("会话 id 不能超过 256 个字符。");
        }

        return trimmed;
    }

    private async Task<string> BuildTemplateContextAsync(
        TaskIntakeRequest request,
        TaskIntakeRunRecord run,
        TaskTemplateResponse selected,
        CancellationToken cancellationToken)
    {
        // Once a task type is known from the request or run, the model sees only the selected
        // schema.
        if (!string.IsNullOrWhiteSpace(request.TaskTypeKey) || !string.IsNullOrWhiteSpace(run.TaskTypeKey))
        {
            return JsonSerializer.Serialize(selected.Schema, JsonOptions);
        }

        // With no type chosen yet, every published template is summarised by key, name, modality
        // and basic field facts, so the model can suggest a TaskTypeKey.
        IReadOnlyList<TaskTemplateResponse> templates = await _templateService.ListPublishedAsync(cancellationToken);
        var context = new
        {
            selectedTemplate = selected.Schema,
            availableTemplates = templates.Select(template => new
            {
                template.Key,
                template.Name,
                template.Schema.Modality,
                fields = template.Schema.Fields.Select(field => new { field.Key, field.Label, field.InputType, field.Required })
            })
        };

        return JsonSerializer.Serialize(context, JsonOptions);
    }

    private static IReadOnlyDictionary<string, JsonElement> FilterExtractedFields(
        IReadOnlyDictionary<string, JsonElement> extracted,
        IReadOnlyList<TaskTemplateField> fields)
    {
        // Null or empty input yields an empty dictionary instead of an error.
        if (extracted is null || extracted.Count == 0)
        {
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }

        // Field keys are matched ignoring case, and JSON null or undefined values are dropped so
        // they cannot overwrite saved answers during the merge.
        HashSet<string> allowed = fields.Select(field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return extracted
            .Where(entry => allowed.Contains(entry.Key)
                && entry.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyDictionary<string, JsonElement> MergeValues(
        IReadOnlyDictionary<string, JsonElement> previous,
        IReadOnlyDictionary<string, JsonElement> current)
    {
        // Keys are compared ignoring case, and values from current replace previous ones with the
        // same key.
        var merged = new Dictionary<string, JsonElement>(previous, StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, JsonElement> item in current)
        {
            merged[item.Key] = item.Value;
        }

        return merged;
    }

    private static IReadOnlyList<InteractionStep> BuildInteractionSteps(
        TaskTemplateDocument schema,
        IReadOnlyList<string> missing,
        IReadOnlyList<InteractionStep>? modelSteps)
    {
        // Model steps are indexed by field path, keeping the first step for each path.
        Dictionary<string, InteractionStep> modelByField = (modelSteps ?? [])
            .GroupBy(step => step.FieldPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // One step per missing field in the missing list's order; each key is expected to match a
        // schema field, since First throws when none does.
        return missing.Select(fieldKey =>
        {
            TaskTemplateField field = schema.Fields.First(item => string.Equals(item.Key, fieldKey, StringComparison.OrdinalIgnoreCase));
            // A model-supplied step is used as is; otherwise a default asks "请补充" plus the field
            // label, using the template's input type, options and help text.
            return modelByField.TryGetValue(field.Key, out InteractionStep? existing)
                ? existing
                : new InteractionStep(
                    $"field-{field.Key}",
                    field.Key,
                    field.InputType,
                    $"请补充{field.Label}。",
                    field.Options ?? [],
                    true,
                    true,
                    field.HelpText);
        }).ToArray();
    }

    /// <summary>
    /// Defers to TaskTemplateValidation to reconcile the model's delivery spec with the template's
    /// delivery options.
    /// </summary>
    private static string? NormalizeDeliverySpec(
        string? modelDelivery,
        IReadOnlyList<TaskTemplateDelivery> delivery) =>
        TaskTemplateValidation.NormalizeDeliverySpec(modelDelivery, delivery);
}
