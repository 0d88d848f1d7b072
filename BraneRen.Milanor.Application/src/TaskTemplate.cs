/*
 * Validates task template definitions, stores them as versions through ITaskTemplateStore, and
 * turns stored records back into API responses; it also supplies a fixed set of built-in
 * templates. Read calls fetch records from the store and pass each one through Map, which parses
 * the stored SchemaJson into a TaskTemplateDocument. CreateVersionAsync runs
 * TaskTemplateSchemaValidator first, then normalizes the key and name and serializes the schema
 * before handing it to the store. TaskTemplateService and TaskTemplateDefaults both use web JSON
 * defaults, so schema JSON from the built-in records can be read back by Map.
 */
using System.Text.Json;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>
/// Stored form of one template version: SchemaJson holds a serialized TaskTemplateDocument, and
/// Status is a plain string that the built-in records set to "Published".
/// </summary>
public sealed record TaskTemplateRecord(Guid Id, string Key, string Name, int Version, string Status, string SchemaJson);

/// <summary>
/// Read side works only with published templates, while CreateVersionAsync adds a new version of a
/// template key.
/// </summary>
public interface ITaskTemplateService
{
    Task<IReadOnlyList<TaskTemplateResponse>> ListPublishedAsync(CancellationToken cancellationToken);
    Task<TaskTemplateResponse?> GetPublishedAsync(string key, CancellationToken cancellationToken);
    Task<TaskTemplateResponse> CreateVersionAsync(
        TaskTemplateUpsertRequest request,
        string createdBy,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default body returns an empty dictionary, so an implementer that does not override it
    /// reports none of the requested ids as found.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, TaskTemplateResponse>> GetPublishedVersionsAsync(
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<Guid, TaskTemplateResponse>>(new Dictionary<Guid, TaskTemplateResponse>());
}

/// <summary>
/// Holds no state beyond the store and shared read-only serializer options; every result is rebuilt
/// from store records through Map.
/// </summary>
public sealed class TaskTemplateService(ITaskTemplateStore store) : ITaskTemplateService
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading, matching the options
    /// TaskTemplateDefaults uses to write its built-in schemas.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An empty store gives an empty array; one record whose schema deserializes to null makes Map
    /// throw, failing the whole list.
    /// </summary>
    public async Task<IReadOnlyList<TaskTemplateResponse>> ListPublishedAsync(CancellationToken cancellationToken)
        => (await store.ListPublishedAsync(cancellationToken)).Select(Map).ToArray();

    public async Task<TaskTemplateResponse?> GetPublishedAsync(string key, CancellationToken cancellationToken)
    {
        // The key goes to the store unchanged, while CreateVersionAsync writes keys trimmed and
        // lower-cased, so "Generic" only finds "generic" if the store itself ignores case.
        TaskTemplateRecord? record = await store.GetPublishedAsync(key, cancellationToken);
        return record is null ? null : Map(record);
    }

    public async Task<IReadOnlyDictionary<Guid, TaskTemplateResponse>> GetPublishedVersionsAsync(
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken)
        => (await store.GetPublishedVersionsAsync(ids, cancellationToken)).Select(Map).ToDictionary(template => template.Id);

    public async Task<TaskTemplateResponse> CreateVersionAsync(
        TaskTemplateUpsertRequest request,
        string createdBy,
        CancellationToken cancellationToken)
    {
        // Validation sees the raw request before trimming, so a key with a leading or trailing
        // space fails the character rule, and the 256-character name limit counts surrounding
        // spaces.
        TaskTemplateSchemaValidator.Validate(request);
        // The key is lower-cased with invariant culture, so "Online_Research" is stored as
        // "online_research"; no version number is passed, so the new version comes back on the
        // store's record.
        TaskTemplateRecord record = await store.CreateVersionAsync(
            request.Key.Trim().ToLowerInvariant(),
            request.Name.Trim(),
            JsonSerializer.Serialize(request.Schema, JsonOptions),
            request.Publish,
            createdBy,
            cancellationToken);
        return Map(record);
    }

    private static TaskTemplateResponse Map(TaskTemplateRecord record)
    {
        // Deserialize returns null only for a literal JSON null; malformed JSON throws
        // JsonException instead of the domain exception.
        TaskTemplateDocument schema = JsonSerializer.Deserialize<TaskTemplateDocument>(record.SchemaJson, JsonOptions)
            ?? throw new DomainValidationException($"任务模板「{record.Key}」的结构不正确。");
        return new TaskTemplateResponse(record.Id, record.Key, record.Name, record.Version, record.Status, schema);
    }
}

/// <summary>
/// Checks run in a fixed order and stop at the first failure, each throwing
/// BusinessAgentConfigurationException with its own message.
/// </summary>
public static class TaskTemplateSchemaValidator
{
    /// <summary>
    /// Ordinal comparison makes these sets case-sensitive, so "Text" or "Single_Choice" is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> InputTypes = new(StringComparer.Ordinal)
    {
        "text", "textarea", "number",
        "money", "date_time", "date_time_range",
        "location", "single_choice", "multi_choice",
        "file", "link", "people_count",
        "attendance_proof"
    };

    private static readonly HashSet<string> DeliveryKinds = new(StringComparer.Ordinal)
    {
        "text", "file", "image",
        "video", "link", "form",
        "attendance_proof", "api_result"
    };

    /// <summary>
    /// Each field names one matcher from this set and one hardness from SearchHardness; both are
    /// checked together further down.
    /// </summary>
    private static readonly HashSet<string> SearchMatchers = new(StringComparer.Ordinal)
    {
        "text", "enum", "number_range",
        "time_overlap", "geo", "taxonomy",
        "vector"
    };

    private static readonly HashSet<string> SearchHardness = new(StringComparer.Ordinal)
    {
        "hard", "soft", "pending"
    };

    public static void Validate(TaskTemplateUpsertRequest request)
    {
        // char.IsLetterOrDigit accepts any Unicode letter or digit, so Chinese characters pass;
        // the 128-character limit applies to the untrimmed key.
        if (string.IsNullOrWhiteSpace(request.Key)
            || request.Key.Length > 128
            || request.Key.Any(character => !char.IsLetterOrDigit(character) && character != '_' && character != '-'))
        {
            throw new BusinessAgentConfigurationException("模板 key 只能包含字母、数字、下划线和连字符。");
        }

        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 256)
        {
            throw new BusinessAgentConfigurationException("模板名称不能为空，且不超过 256 个字符。");
        }

        // Grouping ignores case, so "Goal" and "goal" count as duplicates, and a blank or null
        // field key is rejected here under the duplicate-key message; an empty field list passes.
        if (request.Schema.Fields
            .GroupBy(field => field.Key, StringComparer.OrdinalIgnoreCase)
            .Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
        {
            throw new BusinessAgentConfigurationException("任务模板的字段 key 不能重复。");
        }

        // A null InputType is not in the set and is rejected.
        if (request.Schema.Fields.Any(field => !InputTypes.Contains(field.InputType)))
        {
            throw new BusinessAgentConfigurationException("任务模板包含不支持的输入类型。");
        }

        // Only the kind of each delivery is checked; counts, constraint JSON and the reviewing
        // role are accepted as given.
        if (request.Schema.Delivery.Any(delivery => !DeliveryKinds.Contains(delivery.Kind)))
        {
            throw new BusinessAgentConfigurationException("任务模板包含不支持的交付类型。");
        }

        // A field fails if either its matcher or its hardness is unknown; whether a matcher fits
        // the field's input type is not checked, so a "number" field with a "text" matcher passes.
        if (request.Schema.Fields.Any(field => !SearchMatchers.Contains(field.Matcher)
            || !SearchHardness.Contains(field.Hardness)))
        {
            throw new BusinessAgentConfigurationException("任务模板包含不支持的匹配条件。");
        }
    }
}

/// <summary>
/// Supplies the built-in templates as ready-made store records rather than going through
/// TaskTemplateService.
/// </summary>
public static class TaskTemplateDefaults
{
    /// <summary>
    /// Same web defaults as TaskTemplateService, so Map can deserialize these schemas.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Built once by the static initializer: four published templates, with "generic" and
    /// "offline_activity" at version 2 and the others at version 1. Create does not run the
    /// validator, but every input type, matcher, hardness and delivery kind used here is in its
    /// sets.
    /// </summary>
    public static IReadOnlyList<TaskTemplateRecord> Records { get; } =
    [
        Create("generic", "通用协作任务", new TaskTemplateDocument(
            "unknown",
            [
                new TaskTemplateField("modality", "任务方式", "single_choice", true, null, true, false, null,
                    [
                        new TemplateOption("online", "线上完成"),
                        new TemplateOption("offline", "线下到场"),
                        new TemplateOption("hybrid", "线上线下结合")
                    ], "enum", "hard", null, null),
                new TaskTemplateField("goal", "任务目标", "textarea", true, null, true, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("location", "任务地点", "location", false,
                    "modality == 'offline' || modality == 'hybrid'", true, false, null, null, "geo",
                    "hard",
                    "modality == 'offline' || modality == 'hybrid'", null),
                new TaskTemplateField("time_window", "完成时间", "date_time_range", true, null, true, false, null, null, "time_overlap", "hard", null, null),
                new TaskTemplateField("acceptance_criteria", "验收标准", "textarea", true, null, false, false, null, null, "text", "soft", null, null)
            ],
            [
                new TaskTemplateDelivery("primary", "主要交付物", "text", true, 1, 1, null, "requester")
            ],
            [
                new TaskTemplateWorkflowStep("intake", "需求整理", "requester", true, null),
                new TaskTemplateWorkflowStep("delivery", "提交交付物", "supplier", true, null),
                new TaskTemplateWorkflowStep("acceptance", "需求方验收", "requester", true, null)
            ], null), 2),
        Create("online_research", "线上调研与资料整理", new TaskTemplateDocument(
            "online",
            [
                new TaskTemplateField("goal", "调研目标", "textarea", true, null, true, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("target_audience", "目标对象", "text", true, null, true, false, null, null, "taxonomy", "soft", null, null),
                new TaskTemplateField("time_window", "完成时间", "date_time_range", true, null, true, false, null, null, "time_overlap", "hard", null, null),
                new TaskTemplateField("participant_count", "参与人数", "people_count", false, null, true, false, null, null, "number_range", "soft", null, null),
                new TaskTemplateField("acceptance_criteria", "验收标准", "textarea", true, null, false, false, null, null, "text", "soft", null, null)
            ],
            [
                new TaskTemplateDelivery("research_result", "调研结果", "file", true, 1, 1, "{\"extensions\":[\".xlsx\",\".docx\",\".pdf\"]}", "requester")
            ],
            [
                new TaskTemplateWorkflowStep("intake", "需求整理", "requester", true, null),
                new TaskTemplateWorkflowStep("delivery", "提交调研结果", "supplier", true, null),
                new TaskTemplateWorkflowStep("acceptance", "需求方验收", "requester", true, null)
            ], null)),
        Create("offline_activity", "线下活动协助", new TaskTemplateDocument(
            "offline",
            [
                new TaskTemplateField("goal", "协助目标", "textarea", true, null, true, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("location", "任务地点", "location", true, null, true, false, null, null, "geo", "hard", "modality == 'offline' || modality == 'hybrid'", null),
                new TaskTemplateField("time_window", "到场时间", "date_time_range", true, null, true, false, null, null, "time_overlap", "hard", null, null),
                new TaskTemplateField("participant_count", "参与人数", "people_count", true, null, true, false, null, null, "number_range", "soft", null, null),
                new TaskTemplateField("safety_requirements", "到场要求", "textarea", false, null, false, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("attendance_method", "到场证明方式", "textarea", false, null, false, false, "例如现场负责人签字确认、指定人员确认记录；普通证明在交付阶段验收。", null, "text", "soft", null, null),
                new TaskTemplateField("acceptance_criteria", "验收标准", "textarea", true, null, false, false, null, null, "text", "soft", null, null)
            ],
            [
                new TaskTemplateDelivery("attendance", "现场签到或到场证明", "attendance_proof", true, 1, 1, null, "requester"),
                new TaskTemplateDelivery("activity_report", "活动结果说明", "text", true, 1, 1, null, "requester")
            ],
            [
                new TaskTemplateWorkflowStep("intake", "需求整理", "requester", true, null),
                new TaskTemplateWorkflowStep("risk_review", "安全与合规审核", "operator", true, "risk_detected"),
                new TaskTemplateWorkflowStep("delivery", "提交到场证明", "supplier", true, null),
                new TaskTemplateWorkflowStep("acceptance", "需求方验收", "requester", true, null)
            ], null), 2),
        Create("creative_asset", "设计与素材制作", new TaskTemplateDocument(
            "online",
            [
                new TaskTemplateField("goal", "素材目标", "textarea", true, null, true, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("asset_kind", "素材类型", "single_choice", true, null, true, false, null,
                    [new TemplateOption("poster", "海报"), new TemplateOption("banner", "横幅"), new TemplateOption("video", "视频"), new TemplateOption("other", "其他")], "enum", "hard", null, null),
                new TaskTemplateField("dimensions", "尺寸或分辨率", "text", true, null, true, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("format", "文件格式", "multi_choice", true, null, true, false, null,
                    [new TemplateOption("png", "PNG"), new TemplateOption("jpg", "JPG"), new TemplateOption("pdf", "PDF"), new TemplateOption("mp4", "MP4")], "enum", "hard", null, null),
                new TaskTemplateField("reference_materials", "参考资料", "file", false, null, false, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("revision_count", "修改次数", "number", false, null, false, false, null, null, "text", "soft", null, null),
                new TaskTemplateField("acceptance_criteria", "验收标准", "textarea", true, null, false, false, null, null, "text", "soft", null, null)
            ],
            [
                new TaskTemplateDelivery("source_files", "可预览素材文件", "file", true, 1, 1, null, "requester"),
                new TaskTemplateDelivery("preview_link", "预览链接", "link", false, 1, 1, null, "requester")
            ],
            [
                new TaskTemplateWorkflowStep("intake", "需求整理", "requester", true, null),
                new TaskTemplateWorkflowStep("delivery", "提交素材", "supplier", true, null),
                new TaskTemplateWorkflowStep("acceptance", "需求方验收", "requester", true, null)
            ], null))
    ];

    /// <summary>
    /// Version defaults to 1; the Id depends only on key and version, so Create("generic", ..., 2)
    /// always yields the Id hashed from "milanor-template:generic:2".
    /// </summary>
    private static TaskTemplateRecord Create(string key, string name, TaskTemplateDocument schema, int version = 1)
        => new(DeterministicId(key, version), key, name, version, "Published",
            JsonSerializer.Serialize(schema, JsonOptions));

    /// <summary>
    /// Hashes "milanor-template:{key}:{version}" with MD5 and uses the 16 bytes as the Guid, so a
    /// built-in template gets the same Id on every run and every machine. Changing the prefix, the
    /// key or the version changes the Id, so records already stored under the old Id no longer
    /// match.
    /// </summary>
    private static Guid DeterministicId(string key, int version)
    {
        // MD5 always produces 16 bytes, exactly the length the Guid byte-array constructor
        // requires.
        byte[] bytes = System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes($"milanor-template:{key}:{version}"));
        // The bytes are used as-is, with no UUID version or variant bits set; Guid reads its first
        // three groups little-endian, so its string form differs from the hash's hex in those
        // groups.
        return new Guid(bytes);
    }
}
