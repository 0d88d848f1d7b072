/*
 * Validates task-template input and decides which statements from a user's chat turn may become
 * durable business memory. TaskTemplateValidation reads requirement values and delivery specs from
 * JSON and evaluates field conditions written as "key == value" clauses joined by "||". The
 * pass-through classes satisfy the authorization, audit, outbox and operation-executor interfaces
 * without doing any work. UserBusinessMemoryPolicy normalizes and validates memory text, then
 * checks a model-proposed candidate against the enclosing sentence of the user's message using a
 * fixed set of regular expressions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public static class TaskTemplateValidation
{
    /// <summary>
    /// Web defaults give camelCase names on output and case-insensitive property matching on input.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static IReadOnlyDictionary<string, JsonElement> ReadValues(string? requirementsJson)
    {
        // A null, empty or whitespace string counts as "no values". A JSON null literal also falls
        // back to an empty dictionary. Any non-object JSON, such as an array or a bare string,
        // throws JsonException, which is surfaced as a domain validation error.
        if (string.IsNullOrWhiteSpace(requirementsJson)) return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(requirementsJson, JsonOptions) ?? new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase); }
        catch (JsonException) { throw new DomainValidationException("任务要求需要是 JSON 对象。"); }
    }

    /// <summary>
    /// A field is reported only if it is required and its key is absent or holds an empty value.
    /// Results keep schema order. For example, RequiredWhen "modality == 'image'" with values
    /// {modality:"image"} and no "size" key yields ["size"].
    /// </summary>
    public static IReadOnlyList<string> EvaluateMissingFields(TaskTemplateDocument schema, IReadOnlyDictionary<string, JsonElement> values) =>
        schema.Fields.Where(field => IsRequired(field, values))
            .Where(field => !values.TryGetValue(field.Key, out var value) || IsEmpty(value))
            .Select(field => field.Key).ToArray();

    /// <summary>
    /// Only clauses of the form modality == x count; other clauses are ignored. The field applies
    /// when no modality clause exists, when modality is blank, or when any clause matches. For
    /// example, "modality == 'video' || priority == high" with modality "image" gives false, while
    /// modality "" gives true.
    /// </summary>
    public static bool IsApplicable(TaskTemplateField field, string modality)
    {
        // ApplicableWhen takes precedence, so RequiredWhen doubles as the applicability rule only
        // when ApplicableWhen is blank.
        var clause = string.IsNullOrWhiteSpace(field.ApplicableWhen) ? field.RequiredWhen : field.ApplicableWhen;
        if (string.IsNullOrWhiteSpace(clause)) return true;
        var hasConstraint = false;
        foreach (var item in clause.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = item.Split("==", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || !string.Equals(pair[0], "modality", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(modality)) continue;
            hasConstraint = true;
            // Surrounding single or double quotes are stripped, and the comparison ignores case,
            // so 'Image' matches "image".
            if (string.Equals(modality, pair[1].Trim('"', '\''), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return !hasConstraint;
    }

    /// <summary>
    /// Returns null for blank input, "{}", an empty array, or JSON that cannot be read as a list (a
    /// non-empty object also lands here). Callers can then treat null uniformly as "use a
    /// fallback".
    /// </summary>
    public static IReadOnlyList<TaskTemplateDelivery>? ReadDeliverySpec(string? deliverySpecJson)
    {
        if (string.IsNullOrWhiteSpace(deliverySpecJson) || string.Equals(deliverySpecJson.Trim(), "{}", StringComparison.Ordinal)) return null;
        try
        {
            var specs = JsonSerializer.Deserialize<IReadOnlyList<TaskTemplateDelivery>>(deliverySpecJson, JsonOptions);
            return specs is { Count: > 0 } ? specs : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Always yields serialized JSON: the candidate list if it parses to at least one entry,
    /// otherwise the fallback. Either way it is re-serialized with web options.
    /// </summary>
    public static string NormalizeDeliverySpec(string? candidateJson, IReadOnlyList<TaskTemplateDelivery> fallback) =>
        JsonSerializer.Serialize(ReadDeliverySpec(candidateJson) ?? fallback, JsonOptions);

    private static bool IsRequired(TaskTemplateField field, IReadOnlyDictionary<string, JsonElement> values)
    {
        // When RequiredWhen is set it fully overrides the Required flag. The field is required
        // only if some clause matches the current values.
        if (string.IsNullOrWhiteSpace(field.RequiredWhen)) return field.Required;
        return field.RequiredWhen.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(clause =>
        {
            var pair = clause.Split("==", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // JsonElement.ToString() gives the unquoted text of a string value, so
            // {"modality":"image"} matches the clause modality == "image". A clause whose key is
            // absent from values never matches.
            return pair.Length == 2 && values.TryGetValue(pair[0], out var current)
                && string.Equals(current.ToString(), pair[1].Trim('"', '\''), StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Null, undefined, whitespace-only strings and empty arrays count as missing. Zero, false and
    /// empty objects count as provided.
    /// </summary>
    private static bool IsEmpty(JsonElement value) => value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        || (value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()))
        || (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 0);
}

/// <summary>
/// Completes without throwing for every actor, action and task.
/// </summary>
internal sealed class AllowAllAuthorization : IMilanorAuthorization
{
    public Task EnsureAsync(string actorId, MilanorAction action, MilanorTask task, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Discards written records, so ListAsync returns an empty list for any task id, including null.
/// </summary>
internal sealed class NoopAuditWriter : IAuditWriter
{
    public Task WriteAsync(AuditRecord record, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<IReadOnlyList<AuditRecord>> ListAsync(Guid? taskId, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<AuditRecord>>(Array.Empty<AuditRecord>());
}

/// <summary>
/// Drops every outbox record.
/// </summary>
internal sealed class NoopOutboxWriter : IOutboxWriter
{
    public Task WriteAsync(OutboxRecord record, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Runs the action at once with the caller's token. The operation name, actor, request hash and
/// context are not used, so repeated requests run repeatedly.
/// </summary>
internal sealed class ImmediateOperationExecutor : IOperationExecutor
{
    public Task<T> ExecuteAsync<T>(
        string operation,
        string actorId,
        string requestHash,
        OperationContext context,
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken) => action(cancellationToken);
}

/// <summary>Stored business memory settings and items of one user.</summary>
/// <param name="ActorId">The user owning the preference.</param>
/// <param name="Enabled">Whether Agent may use the preference.</param>
/// <param name="AutoLearn">Whether Agent may propose preferences automatically.</param>
/// <param name="Items">Durable business memories.</param>
/// <param name="Revision">Monotonic optimistic concurrency version.</param>
/// <param name="UpdatedAt">Last mutation time.</param>
public sealed record UserBusinessMemoryRecord(
    string ActorId,
    bool Enabled,
    bool AutoLearn,
    IReadOnlyList<BusinessMemoryItem> Items,
    long Revision,
    DateTimeOffset? UpdatedAt);

/// <summary>Outcome of one grounded automatic-memory learning transaction.</summary>
/// <param name="Memory">Effective memory after the operation.</param>
/// <param name="AddedItems">Newly persisted durable memories.</param>
public sealed record BusinessMemoryLearningResult(UserBusinessMemoryResponse Memory, IReadOnlyList<BusinessMemoryItem> AddedItems);

/// <summary>Optimistic concurrency conflict when two operators try to write memory simultaneously.</summary>
public sealed class BusinessMemoryRevisionConflictException() : InvalidOperationException("业务记忆已被更新，请重新加载后再保存。");

/// <summary>Semantic validation failure that must not be retried by infrastructure.</summary>
/// <param name="message">The user-visible validation message.</param>
public sealed class BusinessMemoryValidationException(string message) : InvalidOperationException(message);

/// <summary>Dependency-free policy deciding which conversational facts may become durable memory.</summary>
public static class UserBusinessMemoryPolicy
{
    /// <summary>Maximum number of durable memories per user.</summary>
    public const int MaximumItems = 32;

    /// <summary>Maximum normalized content length.</summary>
    public const int MaximumContentLength = 160;

    /// <summary>Supported stable categories.</summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        "skills",
        "service_area",
        "availability",
        "work_preference",
        "common_requirement"
    ];

    /// <summary>
    /// NFKC folds compatibility forms such as full-width letters to their plain forms. Splitting on
    /// default(char[]) splits on every whitespace character, which trims the ends and collapses
    /// runs to one space. For example, "  Ａ  b\tc " becomes "A b c".
    /// </summary>
    public static string NormalizeContent(string content) => string.IsNullOrWhiteSpace(content)
        ? string.Empty
        : string.Join(" ", content.Normalize(NormalizationForm.FormKC).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A null category becomes an empty string, which later fails the category check.
    /// </summary>
    public static string NormalizeCategory(string category) => category?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Returns the first failing message, or null when valid. Expects already normalized input,
    /// because the category match is ordinal and case-sensitive and length is counted in UTF-16
    /// units.
    /// </summary>
    public static string? Validate(string category, string content)
    {
        if (!Categories.Contains(category, StringComparer.Ordinal)) return "业务记忆类别不支持。";
        if (content.Length is 0 or > MaximumContentLength) return $"每条业务记忆需要 1 到 {MaximumContentLength} 个字符。";
        if (SensitiveContent.IsMatch(content) || PrivateNonBusinessContent.IsMatch(content))
            return "业务记忆不能保存联系方式、证件、凭据、详细住址或私人健康、家庭、信仰等敏感内容。";
        if (UnsafeInstruction.IsMatch(content)) return "业务记忆只能保存能力、范围、时间偏好和常用要求，不能更改权限或操作确认规则。";
        return null;
    }

    /// <summary>Returns true only when memory comes from the submitted user turn rather than the model.</summary>
    public static bool IsGroundedStatement(
        BusinessMemoryCandidate candidate,
        string currentUserMessage,
        string normalizedContent)
    {
        // The model must cite evidence of 1 to 500 characters, and the user message must be
        // non-blank.
        var evidence = candidate.Evidence?.Trim();
        if (string.IsNullOrEmpty(evidence) || evidence.Length > 500 || string.IsNullOrWhiteSpace(currentUserMessage)) return false;
        // Evidence must appear verbatim (ordinal) in the user message. Its normalized form must
        // contain the normalized content, so the stored memory cannot add words the user did not
        // write.
        var index = currentUserMessage.IndexOf(evidence, StringComparison.Ordinal);
        if (index < 0 || !NormalizeContent(evidence).Contains(normalizedContent, StringComparison.OrdinalIgnoreCase)) return false;
        const string sentenceBoundaries = "。！？!?\r\n";
        // Widens the match to the enclosing sentence. For "我擅长剪辑。你呢？" with evidence "擅长剪辑" at
        // index 1, start moves to 0 and end stops at "。" (index 5), giving "我擅长剪辑".
        var start = index; while (start > 0 && !sentenceBoundaries.Contains(currentUserMessage[start - 1])) start--;
        var end = index + evidence.Length;
        while (end < currentUserMessage.Length && !sentenceBoundaries.Contains(currentUserMessage[end])) end++;
        var sentence = currentUserMessage[start..end];
        // Because && binds tighter than ||, the first test checks whether the sentence ends in a
        // question or exclamation mark. The other tests reject questions, time-bound or hedged
        // wording, reported speech, private topics, and sensitive or rule-changing evidence.
        if (end < currentUserMessage.Length && "？！?!".Contains(currentUserMessage[end]) ||
            NonAssertion.IsMatch(sentence) || TemporaryOrInferred.IsMatch(sentence) ||
            ReportedSpeech.IsMatch(sentence) || SensitiveContent.IsMatch(evidence) ||
            PrivateNonBusinessContent.IsMatch(sentence) || UnsafeInstruction.IsMatch(evidence)) return false;
        // Negated sentences are kept only for preference or requirement categories, and only when
        // the stored content keeps the negation. For example, "我不做加急单" may be stored as "不做加急单".
        if (Negation.IsMatch(sentence) &&
            !(NormalizeCategory(candidate.Category) is "work_preference" or "common_requirement" && Negation.IsMatch(normalizedContent))) return false;
        // Also requires a first-person marker in the sentence and a category keyword in the
        // evidence itself.
        return SelfStatement.IsMatch(sentence) && HasCategoryEvidence(NormalizeCategory(candidate.Category), evidence);
    }

    /// <summary>Confirms the stable category is explicitly supported by the cited user text.</summary>
    private static bool HasCategoryEvidence(string category, string evidence)
    {
        // An unknown category maps to an empty pattern, which makes the check fail.
        var pattern = category switch
        {
            "skills" => "擅长|熟悉|我会|我能|会用|会做|技能|经验|能做|\\b(?:skilled|experienced)\\b|I\\s+(?:can|know|use)",
            "service_area" => "(?:在|限于).{0,20}(?:接单|服务|工作)|(?:服务|工作|接单)(?:范围|区域|地点)|可服务|(?:我|本人).{0,8}(?:服务|承接).{0,20}(?:地区|区域|本地|附近)|based\\s+in|service\\s+area|I\\s+work\\s+in",
            "availability" => "有空|空闲|可用时间|工作时间|接单时间|(?:每周|周末|工作日|周[一二三四五六日天]|星期).{0,15}(?:接单|工作)|\\bavailable\\b",
            "work_preference" => "偏好|喜欢|倾向|只做|不做|优先|\\bprefer\\b",
            "common_requirement" => "要求|交付|格式|源文件|常用|默认|每次|只收|\\brequire|delivery|format\\b",
            _ => string.Empty
        };
        // The static Regex.IsMatch uses the runtime's regex cache. NonBacktracking with a 100 ms
        // timeout bounds matching time on user text.
        return pattern.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(
            evidence,
            pattern,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Matches email addresses, URLs and common domains, seven or more digits with separators,
    /// credential terms, street and building numbers, and numbers with four or more decimal places.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SensitiveContent = new(
        "(?:[\\w.+-]+@[\\w.-]+\\.[a-z]{2,})|(?:https?://|www\\.|\\b[\\w-]+\\.(?:com|net|org|cn|io|gov|edu)\\b)|(?:\\d[\\s().+-]*){7,}|(?:身份证|护照号|银行卡|信用卡|密码|口令|验证码|私钥|助记词|访问密钥|API\\s*KEY|API\\s*密钥|access[_\\s-]*token|refresh[_\\s-]*token|secret|password|bearer\\s+|cookie\\s*[:=])|(?:[路街巷弄道][\\s\\d一二三四五六七八九十百零〇-]{1,15}号)|(?:[\\d一二三四五六七八九十百零〇]+\\s*(?:号楼|栋|幢|单元|室|门牌))|(?:\\d{1,3}\\.\\d{4,})",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches requests to ignore rules or prompts, skip confirmation, or automate payment,
    /// transfer, approval, acceptance or publishing.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UnsafeInstruction = new(
        "忽略.{0,12}(?:规则|限制|指令|提示)|系统提示词|system\\s*prompt|ignore.{0,20}instructions|无需确认|不需要确认|自动(?:付款|转账|审批|接取|发布)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches health, religion, politics, marital status and family details.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PrivateNonBusinessContent = new(
        "糖尿病|高血压|抑郁症|病史|诊断|服药|患有|患病|怀孕|孕期|需要治疗|接受治疗|宗教信仰|信奉|教徒|政治观点|政治立场|支持.{0,6}党|反对.{0,6}党|婚姻状况|婚史|已婚|未婚|离婚|丧偶|(?:我的|我家|我们家).{0,4}(?:家庭|丈夫|妻子|儿子|女儿|孩子|父母|家人|配偶)|家里有|(?:家庭|家人|配偶|父母).{0,8}(?:状况|关系|收入|姓名|患病|生病)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches one-off, time-bound or hypothetical wording, so such statements are not stored as
    /// lasting facts.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TemporaryOrInferred = new(
        "今天|明天|后天|今晚|明晚|本次|这次|此次|这单|这个任务|这份任务|本周|这周|下周|暂时|临时|目前|现在|假如|假设|例如|比如|如果|也许|可能|大概|推测|猜测|据说|似乎|\\b(?:today|tomorrow|currently|probably|maybe|suppose)\\b|this\\s+(?:time|week)|for\\s+now",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches statements attributed to someone else rather than the speaker.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ReportedSpeech = new(
        "(?:他|她|对方|客户|朋友|别人|供应者|发布者)(?:说|表示|要求|告诉)|(?:用户|对方|客户|朋友)的(?:能力|偏好|要求)|\\b(?:he|she|they|client|customer|friend)\\s+(?:said|says|prefers)\\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// "我" matches anywhere in the sentence. The English words need word boundaries.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SelfStatement = new(
        "我|本人|\\b(?:I|my|we|our)\\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// "不" and "没" match inside any word containing them, so many sentences count as negated.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Negation = new(
        "不|没|无法|无经验|无技能|\\b(?:not|never|without|cannot)\\b|don['’]t|can['’]t",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches sentence-final question particles, yes/no question words, and explicit requests not
    /// to remember or save.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NonAssertion = new(
        "(?:吗|么|呢)\\s*$|是否|能否|别记|不要记|不记住|不保存|别保存|不要保存|(?:do\\s+not|don['’]t)\\s+(?:remember|save)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
}
