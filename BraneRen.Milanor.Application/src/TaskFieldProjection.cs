/*
 * Filters stored task requirement JSON down to publicly visible fields, using a published
 * template's schema or, for default task types with no template, a fixed legacy field list.
 * Callers resolve a template with FindTemplate or FindTemplateAsync and pass it to
 * PublicRequirements, which keeps allowed keys whose values are scalars, scalar arrays or
 * start/end range objects. SanitizeStoredModelInput separately strips requirement and template
 * data from stored model input that lacks projection version 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public static class TaskFieldProjection
{
    /// <summary>
    /// Allow-list used only when there is no template; searchableOnly drops acceptance_criteria
    /// from it.
    /// </summary>
    private static readonly string[] LegacyFields =
    [
        "modality", "location", "time_window", "participant_count", "asset_kind",
        "format", "goal", "service", "acceptance_criteria"
    ];

    /// <summary>
    /// A version found under a different key, compared ignoring case, yields null.
    /// </summary>
    public static TaskTemplateResponse? FindTemplate(
        IReadOnlyDictionary<Guid, TaskTemplateResponse> versions, Guid? id, string key) =>
        id is { } value && versions.TryGetValue(value, out var template)
            && string.Equals(template.Key, key, StringComparison.OrdinalIgnoreCase)
            ? template
            : null;

    /// <summary>
    /// The service is not called when it or the id is null.
    /// </summary>
    public static async Task<TaskTemplateResponse?> FindTemplateAsync(
        ITaskTemplateService? templates, Guid? id, string key, CancellationToken cancellationToken) =>
        templates is not null && id is { } value
            ? FindTemplate(await templates.GetPublishedVersionsAsync([value], cancellationToken), id, key)
            : null;

    public static string PublicRequirements(
        string requirements, Guid? versionId, string taskTypeKey,
        TaskTemplateResponse? template, bool searchableOnly = false) =>
        TryProjectRequirements(requirements, versionId, taskTypeKey, template, searchableOnly) ?? "{}";

    internal static string? TryProjectRequirements(
        string requirements, Guid? versionId, string taskTypeKey,
        TaskTemplateResponse? template, bool searchableOnly = false)
    {
        // Without a template, only a default task type with no version id may use the legacy list;
        // a version id that did not resolve to a template returns null.
        if (template is null && (versionId is not null || !TaskTemplateDefaults.Records.Any(record =>
            string.Equals(record.Key, taskTypeKey, StringComparison.OrdinalIgnoreCase))))
            return null;
        try
        {
            using var document = JsonDocument.Parse(requirements);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Sensitive template fields are never allowed; searchableOnly also requires
            // Searchable.
            var allowed = (template is null
                    ? LegacyFields.Where(field => !searchableOnly || field != "acceptance_criteria")
                    : template.Schema.Fields.Where(field => !field.Sensitive && (!searchableOnly || field.Searchable))
                        .Select(field => field.Key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // modality stays visible when the template's schema does not define it.
            if (template is not null && !template.Schema.Fields.Any(field =>
                string.Equals(field.Key, "modality", StringComparison.OrdinalIgnoreCase)))
                allowed.Add("modality");
            // Case-insensitive keys collapse "Goal" and "goal" into one entry, the later property
            // winning.
            var values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject())
                if (allowed.Contains(property.Name) && IsPublicValue(property.Value)) values[property.Name] = property.Value;
            return JsonSerializer.Serialize(values);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static TaskTemplateDocument PublicSchema(TaskTemplateDocument schema) =>
        schema with
        {
            Fields = schema.Fields.Where(field => !field.Sensitive).ToArray()
        };

    /// <summary>
    /// Strips case-sensitive or revision-bound request evidence before a stored intake input is
    /// resolved against a mutable (type, revision) pair. Other Milanor clients intentionally share
    /// this lower-level service; their top-level snake_case requirements are not authority here
    /// unless a hosted facade declares the native projection format.
    /// </summary>
    public static string SanitizeStoredModelInput(string inputJson)
    {
        try
        {
            var input = JsonNode.Parse(inputJson) as JsonObject;
            // An array, primitive or null root yields an empty object.
            if (input is null) return "{}";

            // Only a numeric 1 keeps the input, returning the original string unchanged rather
            // than reserialized.
            if (input["fieldProjectionVersion"] is JsonValue version &&
                version.TryGetValue<int>(out var projection) && projection == 1)
                return inputJson;

            // Remaining fields are an unversioned legacy boundary: they are not a public schema
            // projection, because private confirmation fields may use the same public names.
            input.Remove("requirements");
            input.Remove("template");
            return input.ToJsonString();
        }
        catch (JsonException)
        {
            return "{}";
        }
    }

    /// <summary>
    /// Objects pass only when every property is a start/end synonym with a scalar value, e.g.
    /// {"from":"09:00","to":"17:00"}; adding a "note" property drops the whole value. Empty objects
    /// and arrays pass, since All holds on no elements.
    /// </summary>
    private static bool IsPublicValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().All(property =>
            property.Name.ToLowerInvariant() is "start" or "begin" or "start_at" or "starts_at" or "from"
                or "end" or "end_at" or "finish" or "ends_at" or "to" && IsScalar(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(IsScalar),
        _ => IsScalar(value)
    };

    /// <summary>
    /// JSON null is not scalar, so null values are omitted.
    /// </summary>
    private static bool IsScalar(JsonElement value) =>
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False;
}
