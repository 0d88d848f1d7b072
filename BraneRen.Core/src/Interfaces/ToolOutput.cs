/*
 * Normalizes a ToolResult into one output. FromResult takes text from Content or a string Data,
 * JSON from StructuredContent or from serializing Data, copies the artifacts, and picks a kind.
 * ToModelText then joins artifact markers and either the text or the JSON with newlines.
 */
using System.Text.Json;

namespace BraneRen.Core.Interfaces;

/// <summary>
/// Immutable normalized view over an executor result. It keeps the bounded model
/// text separate from structured JSON and artifact references without copying
/// the full execution payload.
/// </summary>
public sealed class ToolOutput
{
    public const string CurrentSchemaVersion = "1";

    public string SchemaVersion { get; init; } = CurrentSchemaVersion;
    public ToolOutputKind Kind { get; set; }
    public string Text { get; set; }
    public JsonElement? Json { get; init; }
    public List<ToolArtifact> Artifacts { get; init; } = [];
    public bool Truncated { get; set; }
    public int? OriginalLength { get; set; }
    public string Digest { get; set; }

    public static ToolOutput FromResult(ToolResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Content wins over Data, and Data only counts as text when it is a string.
        var text = result.Content ?? result.Data as string;
        var hasText = !string.IsNullOrEmpty(text);
        var json = result.StructuredContent ?? TryGetJson(result.Data);
        var hasJson = json.HasValue;
        var artifacts = result.Artifacts.Count == 0
            ? []
            : result.Artifacts.ToList();
        var hasArtifacts = artifacts.Count > 0;

        // A failed result is always Error, whatever its payload. On success, artifacts plus text
        // or JSON give Mixed and artifacts alone give Artifact; otherwise JSON outranks text, so
        // text "ok" with a JSON element gives Json.
        var kind = result.Success
            ? hasArtifacts ? (hasText || hasJson ? ToolOutputKind.Mixed : ToolOutputKind.Artifact)
            : hasJson ? ToolOutputKind.Json
            : hasText ? ToolOutputKind.Text
            : ToolOutputKind.Empty
            : ToolOutputKind.Error;

        // ErrorMessage fills Text only on failure and only when no text was found.
        return new ToolOutput
        {
            Kind = kind,
            Text = text ?? (result.Success ? null : result.ErrorMessage),
            Json = json,
            Artifacts = artifacts,
            Truncated = result.ResultTruncated,
            OriginalLength = result.OriginalResultLength,
            Digest = result.ResultDigest
        };
    }

    public string ToModelText()
    {
        var parts = new List<string>();

        foreach (var artifact in Artifacts)
        {
            var artifactId = string.IsNullOrWhiteSpace(artifact.ArtifactId)
                ? "unknown"
                : artifact.ArtifactId;
            parts.Add($"[ARTIFACT id={artifactId}]");
        }

        // Text hides JSON, so an output with both shows only artifact markers and text.
        if (!string.IsNullOrEmpty(Text))
        {
            parts.Add(Text);
        }
        else if (Json is { } json)
        {
            parts.Add(json.GetRawText());
        }

        return string.Join("\n", parts);
    }

    /// <summary>
    /// Strings give null here because FromResult already used them as text.
    /// </summary>
    private static JsonElement? TryGetJson(object? value) => value switch
    {
        null or string => null,
        JsonElement element => element,
        _ => TrySerializeJson(value)
    };

    private static JsonElement? TrySerializeJson(object value)
    {
        try
        {
            // Types the serializer rejects give no JSON instead of an exception.
            return JsonSerializer.SerializeToElement(value);
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
