/*
 * Searches open tasks that an actor may claim and returns one scored page of matches, an opaque
 * cursor and, when more pages exist, the criteria to resend. Criteria come either from the
 * caller's structured SupplierSearchCriteria or, when that is absent, from the conversation
 * assistant's analysis of the free-text query. SearchAsync gets a batch of candidates from the
 * repository just past the cursor and drops tasks not open for claim at the current time. Evaluate
 * scores each remaining task against task type, query terms and per-field conditions, with the
 * Match helpers deciding each field outcome. Hard mismatches exclude a task.
 */
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class TaskSearchService : ITaskSearchService
{
    /// <summary>
    /// Serves two roles: the scan cap, as SearchAsync allows at most MaxScanSize - 1 candidates per
    /// page, and the length limit on legacy field values in Evaluate.
    /// </summary>
    private const int MaxScanSize = 200;
    /// <summary>
    /// Uses the default ordinal comparer, so operator names must match in exact lowercase.
    /// </summary>
    private static readonly HashSet<string> AllowedConditionOperators =
        new() { "equals", "contains", "overlap", "gte", "lte", "range" };

    private readonly ITaskRepository repository;
    private readonly IMilanorAuthorization authorization;
    private readonly IConversationAssistant assistant;
    /// <summary>
    /// May be null. Every use first checks for null: it gates the task-type check in SearchAsync
    /// and the template-version lookup.
    /// </summary>
    private readonly ITaskTemplateService templateService;
    private readonly TimeProvider clock;

    public TaskSearchService(
        ITaskRepository repository,
        IMilanorAuthorization authorization,
        IConversationAssistant assistant,
        ITaskTemplateService? templateService = null,
        TimeProvider? timeProvider = null)
    {
        this.repository = repository;
        this.authorization = authorization;
        this.assistant = assistant;
        this.templateService = templateService!;
        // Falls back to the system clock. Pass a fixed TimeProvider to make the IsOpenForClaim
        // checks repeatable.
        this.clock = timeProvider ?? TimeProvider.System;
    }

    public async Task<TaskSearchResponse> SearchAsync(TaskSearchRequest request, CancellationToken cancellationToken, OperationContext context)
    {
        SupplierSearchCriteria? criteriaInput = request.Criteria;
        // A non-blank structured query wins over request.Query. Either way the text is trimmed
        // before the 2000-character limit is checked.
        var query = string.IsNullOrWhiteSpace(criteriaInput?.Query)
            ? (request.Query ?? string.Empty).Trim()
            : criteriaInput.Query.Trim();
        if (query.Length > 2000)
        {
            throw new DomainValidationException("搜索内容不能超过 2000 个字符。");
        }
        var pageSize = Math.Clamp(request.PageSize, 1, 50);
        // Runs before criteria validation and before any assistant call, so a caller without the
        // ClaimTask permission triggers no analysis.
        await authorization.EnsureAsync(context.ActorId, MilanorAction.ClaimTask, null, cancellationToken);
        ValidateCriteria(criteriaInput);

        string? taskTypeKey = criteriaInput?.TaskTypeKey;
        string? modality = criteriaInput?.Modality;
        IReadOnlyDictionary<string, JsonElement>? fields = criteriaInput?.ExtractedFields;
        IReadOnlyList<SupplierSearchCondition>? conditions = criteriaInput?.Conditions;
        // With no structured criteria, every filter is derived from the assistant's analysis of
        // the query. The analysis output then gets the same bounds that ValidateCriteria enforces
        // on caller input.
        if (criteriaInput is null)
        {
            var analysis = await assistant.AnalyzeAsync(new ConversationAnalysisRequest(
                query,
                "server",
                null,
                null,
                null,
                null,
                "task_search"), cancellationToken);
            taskTypeKey = analysis.TaskTypeKey;
            // A null modality makes the lifted comparison false, so both a missing modality and
            // one over 64 characters become null.
            modality = analysis.Modality?.Length <= 64 ? analysis.Modality : null;
            fields = analysis.ExtractedFields?
                .Where(IsValidLegacyField)
                .Take(64)
                .ToDictionary(field => field.Key, field => field.Value);
            conditions = analysis.SearchConditions?.Where(IsValidCondition).Take(64).ToArray();
        }
        // An unpublished task type key is dropped rather than rejected, so the search falls back
        // to all types. Without a template service, the key is passed through unchecked.
        var canFilterByTaskType = templateService is not null && !string.IsNullOrWhiteSpace(taskTypeKey);
        if (canFilterByTaskType && await templateService!.GetPublishedAsync(taskTypeKey!, cancellationToken) is null)
        {
            taskTypeKey = null;
        }
        // Keeps at most 8 query terms, so term matching in Evaluate stays bounded.
        var queryTerms = TaskMatching.SplitTerms(query).Take(8).ToArray();
        var (beforePublishedAt, beforeTaskId) = DecodeCursor(request.Cursor);
        // Scans up to eight candidates per requested result, within 40 to 199. For example, a page
        // size of 1 scans 40, 20 scans 160, and 50 would be 400 but is capped at 199.
        var scanLimit = Math.Clamp(pageSize * 8, 40, MaxScanSize - 1);
        var now = clock.GetUtcNow();
        // Asks for one row more than will be scanned. That extra row only shows whether more
        // candidates follow, and it is never evaluated.
        var candidates = await repository.SearchAsync(
            new TaskSearchCriteria(taskTypeKey, scanLimit + 1, beforePublishedAt, beforeTaskId, context.ActorId),
            cancellationToken);
        // OfType drops tasks without a template version id, so only real ids reach the
        // published-version lookup.
        var templateIds = candidates.Select(task => task.TaskTemplateVersionId).OfType<Guid>().Distinct().ToArray();
        var templateVersions = templateService is null
            ? new Dictionary<Guid, TaskTemplateResponse>()
            : await templateService.GetPublishedVersionsAsync(templateIds, cancellationToken);
        var matches = new List<TaskSearchMatch>();
        var scanned = 0;

        // Take(scanLimit) leaves out the probe row. The scanned counter also counts skipped tasks,
        // so the cursor advances past them too.
        foreach (var task in candidates.Take(scanLimit))
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;
            if (!task.IsOpenForClaim(now))
            {
                continue;
            }
            var template = TaskFieldProjection.FindTemplate(templateVersions, task.TaskTemplateVersionId, task.TaskTypeKey);
            var publicRequirements = TaskFieldProjection.PublicRequirements(
                task.RequirementsJson,
                task.TaskTemplateVersionId,
                task.TaskTypeKey,
                template,
                true);
            var evaluation = Evaluate(task, template, publicRequirements, fields, conditions, taskTypeKey, modality, queryTerms);
            if (!evaluation.Included)
            {
                continue;
            }

            matches.Add(new TaskSearchMatch(
                TaskService.MapPublic(TaskService.Map(task), template),
                evaluation.Score,
                evaluation.Reasons,
                evaluation.Gaps));
            // Stops as soon as the page is full, and the cursor then points at the last task
            // examined.
            if (matches.Count == pageSize)
            {
                break;
            }
        }

        // A cursor is issued when the loop stopped before the end of the fetched rows. That
        // happens after an early break, or when the probe row showed more data. For example,
        // scanLimit 40 with 41 rows returned and no early break gives scanned = 40 < 41, so the
        // cursor comes from the 40th row. The page may then hold no matches at all.
        var nextCursor = scanned > 0 && scanned < candidates.Count
            ? EncodeCursor(candidates[scanned - 1].PublishedAt, candidates[scanned - 1].Id)
            : null;
        // Criteria come back only alongside a cursor, re-filtered to the same bounds. A follow-up
        // request can pass them as Criteria, which skips the assistant analysis and is validated
        // by ValidateCriteria.
        var sanitizedCriteria = nextCursor is null
            ? null
            : new SupplierSearchCriteria(
                query,
                taskTypeKey,
                modality,
                (fields ?? new Dictionary<string, JsonElement>())
                    .Where(IsValidLegacyField).Take(64)
                    .ToDictionary(field => field.Key, field => field.Value),
                (conditions ?? Array.Empty<SupplierSearchCondition>()).Where(IsValidCondition).Take(64).ToArray());

        return new TaskSearchResponse(matches, nextCursor, sanitizedCriteria);
    }

    /// <summary>
    /// Returns inclusion, score and reason/gap texts. Scores add up: task type +40; title or
    /// description text +30, else requirement text +10; then per condition, +10 for a match and +4
    /// for a partial match. Only a mismatch on a "hard" condition excludes the task. "soft" and
    /// "pending" mismatches just add a gap.
    /// </summary>
    private static TaskMatchEvaluation Evaluate(
        MilanorTask task,
        TaskTemplateResponse? template,
        string requirements,
        IReadOnlyDictionary<string, JsonElement>? fields,
        IReadOnlyList<SupplierSearchCondition>? conditions,
        string? taskTypeKey,
        string? modality,
        IReadOnlyList<string> queryTerms)
    {
        var reasons = new List<string>();
        var gaps = new List<string>();
        var included = true;
        var hasCondition = false;
        var score = 0;
        if (!string.IsNullOrWhiteSpace(taskTypeKey) && string.Equals(task.TaskTypeKey, taskTypeKey, StringComparison.OrdinalIgnoreCase))
        {
            hasCondition = true;
            score += 40;
            reasons.Add("任务类型匹配");
        }

        var titleOrDescriptionMatches = ContainsTerm(task.Title, queryTerms) || ContainsTerm(task.Description, queryTerms);
        // Uses the publicly projected requirements, so only published fields can yield a text
        // match.
        var requirementTextMatches = TaskTemplateValidation.ReadValues(requirements)
            .Values
            .Any(value => ContainsTerm(TaskMatching.FlattenValue(value), queryTerms));
        if (titleOrDescriptionMatches)
        {
            score += 30;
            reasons.Add("任务标题或说明包含相关内容");
        }
        else if (requirementTextMatches)
        {
            score += 10;
            reasons.Add("公开检索字段包含相关内容");
        }

        var taskModality = TaskMatching.ReadRequirement(requirements, "modality");
        // The task's own modality wins. The requested modality is used only when the task leaves
        // it blank or "unknown".
        var effectiveModality = IsSpecifiedModality(taskModality) ? taskModality : modality;
        // A task that names a template version whose template could not be found gets no field
        // rules, so only type and text matching apply.
        var rules = task.TaskTemplateVersionId is not null && template is null
            ? Array.Empty<FieldMatchRule>()
            : TaskMatching.BuildRules(template, effectiveModality);
        foreach (var rule in rules)
        {
            // Location rules do not apply to online work, so they neither add score nor create
            // gaps there.
            if (rule.Kind == MatchKind.Geo && TaskMatching.IsOnlineModality(effectiveModality))
            {
                continue;
            }

            // Explicit conditions are matched to a rule by field name, ignoring case, and kept
            // only if the operator suits the rule kind, such as gte only on number ranges.
            var selected = (conditions ?? Array.Empty<SupplierSearchCondition>())
                .Where(condition => IsValidCondition(condition) &&
                    string.Equals(condition.Field, rule.Key, StringComparison.OrdinalIgnoreCase) &&
                    SupportsOperator(rule.Kind, condition.Operator))
                .ToArray();
            // Without an explicit condition, the legacy value for this field becomes one synthetic
            // condition. Its hardness comes from the rule and its operator from LegacyOperator.
            // Blank values, or values over 200 characters, leave the rule unused.
            if (selected.Length == 0)
            {
                var legacyValue = rule.Key.Equals("modality", StringComparison.OrdinalIgnoreCase) && IsSpecifiedModality(modality)
                    ? modality
                    : ReadLegacyField(fields, rule.Key);
                if (string.IsNullOrWhiteSpace(legacyValue) || legacyValue.Length > MaxScanSize)
                {
                    continue;
                }
                selected = new[]
                {
                    new SupplierSearchCondition(rule.Key, LegacyOperator(rule.Kind), legacyValue, rule.IsHard ? "hard" : "soft", "model", 0),
                };
            }

            hasCondition = true;
            var supplierValue = TaskMatching.ReadRequirement(requirements, rule.Key);
            // A task modality of "unknown" counts as missing, so Match reports Unknown instead of
            // comparing the literal text.
            if (rule.Key.Equals("modality", StringComparison.OrdinalIgnoreCase) && !IsSpecifiedModality(supplierValue))
            {
                supplierValue = null;
            }
            foreach (var condition in selected)
            {
                var outcome = Match(rule, supplierValue, condition);
                switch (outcome)
                {
                    case MatchOutcome.Matched:
                        score += 10;
                        reasons.Add($"{rule.Label}匹配：{supplierValue}");
                        break;
                    case MatchOutcome.Partial:
                        score += 4;
                        gaps.Add($"{rule.Label}需要确认：任务为「{supplierValue}」，筛选为「{condition.Value}」");
                        break;
                    case MatchOutcome.Unknown:
                        gaps.Add($"{rule.Label}未公开或无法核对");
                        break;
                    case MatchOutcome.Mismatch:
                        gaps.Add($"{rule.Label}不匹配：任务为「{supplierValue}」，筛选为「{condition.Value}」");
                        included &= condition.Hardness != "hard";
                        break;
                }
            }
        }
        // With query terms present, a task that matched neither a condition nor any text is
        // excluded outright. With no terms, it stays included with the generic reason.
        if (!hasCondition && !titleOrDescriptionMatches && !requirementTextMatches && queryTerms.Count > 0)
        {
            return new TaskMatchEvaluation(false, 0, Array.Empty<string>(), Array.Empty<string>());
        }

        if (reasons.Count == 0)
        {
            reasons.Add("通过任务类型和公开条件筛选");
        }
        return new TaskMatchEvaluation(included, score, reasons, gaps);
    }

    /// <summary>
    /// Finds the first key equal to the rule key, ignoring case, and flattens its JSON value to
    /// trimmed text. A null field map gives null.
    /// </summary>
    private static string? ReadLegacyField(IReadOnlyDictionary<string, JsonElement>? fields, string key)
        => fields?.FirstOrDefault(field => field.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value is { } value
            ? TaskMatching.FlattenValue(value)?.Trim()
            : null;

    /// <summary>
    /// Maps a rule kind to the operator used for legacy fields: equals for Enum, overlap for
    /// EnumSet and Tags, and contains for all other kinds.
    /// </summary>
    private static string LegacyOperator(MatchKind kind) => kind switch
    {
        MatchKind.Enum => "equals",
        MatchKind.EnumSet or MatchKind.Tags => "overlap",
        _ => "contains",
    };

    /// <summary>
    /// overlap and range apply only to set-like kinds, and gte and lte only to NumberRange. equals
    /// and contains fit every kind.
    /// </summary>
    private static bool SupportsOperator(MatchKind kind, string operation) => operation switch
    {
        "overlap" or "range" => kind is MatchKind.EnumSet or MatchKind.Tags,
        "gte" or "lte" => kind == MatchKind.NumberRange,
        _ => true,
    };

    /// <summary>
    /// A blank task value is always Unknown, whatever the operator. Operators outside the handled
    /// set also give Unknown.
    /// </summary>
    private static MatchOutcome Match(FieldMatchRule rule, string? taskValue, SupplierSearchCondition condition)
    {
        if (string.IsNullOrWhiteSpace(taskValue))
        {
            return MatchOutcome.Unknown;
        }
        var requested = condition.Value.Trim();
        return condition.Operator switch
        {
            "contains" or "overlap" or "range" => TaskMatching.Match(rule.Kind, taskValue, requested),
            "gte" => MatchNumericBound(taskValue, requested, lowerBound: true),
            "lte" => MatchNumericBound(taskValue, requested, lowerBound: false),
            "equals" => rule.Kind switch
            {
                MatchKind.Enum => MatchEnum(rule, taskValue, requested),
                MatchKind.NumberRange => MatchNumericEquality(taskValue, requested),
                _ => string.Equals(taskValue.Trim(), requested, StringComparison.OrdinalIgnoreCase) ? MatchOutcome.Matched : MatchOutcome.Mismatch,
            },
            _ => MatchOutcome.Unknown,
        };
    }

    /// <summary>
    /// Matches when the two option lists share any value. For example, with an option whose Value
    /// is "remote" and Label "远程", the task value "远程、onsite" becomes {remote, onsite}, and the
    /// request "remote" then matches.
    /// </summary>
    private static MatchOutcome MatchEnum(FieldMatchRule rule, string taskValue, string requested)
    {
        var taskOptions = ReadEnumOptions(rule, taskValue);
        var requestedOptions = ReadEnumOptions(rule, requested);
        return taskOptions.Intersect(requestedOptions, StringComparer.OrdinalIgnoreCase).Any()
            ? MatchOutcome.Matched
            : MatchOutcome.Mismatch;
    }

    /// <summary>
    /// Splits on the listed separators. Each token that equals an option's Value or Label, ignoring
    /// case, becomes that option's Value. Any other token is kept as written.
    /// </summary>
    private static IEnumerable<string> ReadEnumOptions(FieldMatchRule rule, string value)
        => value.Split(new[] { '、', ',', '，', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(token => rule.Options?.FirstOrDefault(option =>
                    token.Equals(option.Value, StringComparison.OrdinalIgnoreCase) ||
                    token.Equals(option.Label, StringComparison.OrdinalIgnoreCase))?.Value
                ?? token);

    /// <summary>
    /// The request must be a single number, with equal minimum and maximum, or the result is
    /// Unknown. For a task range of 10–20: gte 5 gives Matched, gte 15 gives Partial because part
    /// of the range lies below 15, and gte 25 gives Mismatch. lte works the other way round.
    /// </summary>
    private static MatchOutcome MatchNumericBound(string taskValue, string requested, bool lowerBound)
    {
        if (!TaskMatching.TryParseNumberRange(taskValue, out var minimum, out var maximum) ||
            !TaskMatching.TryParseNumberRange(requested, out var requestedMinimum, out var requestedMaximum) ||
            requestedMinimum != requestedMaximum)
        {
            return MatchOutcome.Unknown;
        }
        if (lowerBound ? maximum < requestedMinimum : minimum > requestedMaximum)
        {
            return MatchOutcome.Mismatch;
        }
        return (lowerBound ? minimum >= requestedMinimum : maximum <= requestedMaximum)
            ? MatchOutcome.Matched
            : MatchOutcome.Partial;
    }

    /// <summary>
    /// Both sides are parsed as ranges. Equal bounds give Matched, disjoint ranges give Mismatch,
    /// and any overlap gives Partial. For example, a task at 10–20 and a request of 15–30 give
    /// Partial.
    /// </summary>
    private static MatchOutcome MatchNumericEquality(string taskValue, string requested)
    {
        if (!TaskMatching.TryParseNumberRange(taskValue, out var minimum, out var maximum) ||
            !TaskMatching.TryParseNumberRange(requested, out var requestedMinimum, out var requestedMaximum))
        {
            return MatchOutcome.Unknown;
        }
        if (minimum == requestedMinimum && maximum == requestedMaximum)
        {
            return MatchOutcome.Matched;
        }
        return maximum < requestedMinimum || minimum > requestedMaximum
            ? MatchOutcome.Mismatch
            : MatchOutcome.Partial;
    }

    /// <summary>
    /// Only validates caller-supplied criteria and throws on the first problem. Size limits are
    /// checked first, then each field, then each condition. Null criteria pass.
    /// </summary>
    private static void ValidateCriteria(SupplierSearchCriteria? criteria)
    {
        if (criteria is null)
        {
            return;
        }
        if (criteria.Query?.Length > 2000 || criteria.TaskTypeKey?.Length > 128 || criteria.Modality?.Length > 64 ||
            criteria.ExtractedFields?.Count > 64 || criteria.Conditions?.Count > 64)
        {
            throw new DomainValidationException("搜索条件太复杂了，请精简后重试。");
        }
        if (criteria.ExtractedFields?.Any(field => !IsValidLegacyField(field)) == true)
        {
            throw new DomainValidationException("搜索条件里有字段过长。");
        }
        if (criteria.Conditions?.Any(condition => !IsValidCondition(condition)) == true)
        {
            throw new DomainValidationException("搜索条件包含不支持的类型。");
        }
    }

    /// <summary>
    /// Key up to 128 characters. The value must be defined, and its raw JSON text must be at most
    /// 2000 characters.
    /// </summary>
    private static bool IsValidLegacyField(KeyValuePair<string, JsonElement> field)
        => !string.IsNullOrWhiteSpace(field.Key) && field.Key.Length <= 128 &&
           field.Value.ValueKind != JsonValueKind.Undefined && field.Value.GetRawText().Length <= 2000;

    /// <summary>
    /// Also limits hardness to "hard", "soft" or "pending". Those are compared case-sensitively,
    /// like the operator.
    /// </summary>
    private static bool IsValidCondition(SupplierSearchCondition? condition)
        => condition is not null && !string.IsNullOrWhiteSpace(condition.Field) && condition.Field.Length <= 128 &&
           !string.IsNullOrWhiteSpace(condition.Value) && condition.Value.Length <= 2000 &&
           AllowedConditionOperators.Contains(condition.Operator) &&
           condition.Hardness is "hard" or "soft" or "pending";

    private static bool IsSpecifiedModality(string? modality)
        => !string.IsNullOrWhiteSpace(modality) && !string.Equals(modality, "unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches any term as a substring, ignoring case. An empty term list never matches.
    /// </summary>
    private static bool ContainsTerm(string? text, IReadOnlyList<string> terms)
        => !string.IsNullOrWhiteSpace(text) && terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Encodes the UTC ticks and the id as "ticks|id" in UTF-8, then Base64. DecodeCursor reverses
    /// this exactly.
    /// </summary>
    private static string EncodeCursor(DateTimeOffset publishedAt, Guid id)
    {
        var value = $"{publishedAt.UtcTicks}|{id:D}";
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
    }

    private static (DateTimeOffset? PublishedAt, Guid? TaskId) DecodeCursor(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor))
        {
            return (null, null);
        }
        try
        {
            // A limit of 2 keeps anything after the first '|' in the id part, where Guid.TryParse
            // then rejects it.
            var value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cursor)).Split('|', 2);
            if (value.Length != 2 ||
                !long.TryParse(value[0], out var ticks) ||
                !Guid.TryParse(value[1], out var id))
            {
                throw new FormatException();
            }
            // Ticks are read back as UTC. Out-of-range ticks throw ArgumentOutOfRangeException,
            // which the ArgumentException filter catches.
            return (new DateTimeOffset(ticks, TimeSpan.Zero), id);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            throw new DomainValidationException("搜索游标无效，请重新搜索。");
        }
    }
}
