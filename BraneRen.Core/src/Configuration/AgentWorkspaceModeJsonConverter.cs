/*
 * Reads and writes the workspace mode as one of three lowercase strings: shared, worktree or auto.
 * Read maps the integer ordinals 0 and 1 to shared and worktree, and any other number or token
 * kind to auto. String input and written values both pass through Normalize, so the output always
 * uses that spelling.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Configuration;

/// <summary>
/// Deserializes agent workspace isolation both from the earlier numeric enum shape and
/// from the stable string shape.
/// </summary>
public sealed class AgentWorkspaceModeJsonConverter : JsonConverter<string>
{
    public override string Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var ordinal))
        {
            return ordinal switch
            {
                0 => "shared",
                1 => "worktree",
                _ => "auto"
            };
        }

        return reader.TokenType == JsonTokenType.String
            ? Normalize(reader.GetString())
            : "auto";
    }

    public override void Write(
        Utf8JsonWriter writer,
        string value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(Normalize(value));

    private static string Normalize(string? value)
    {
        // The value is trimmed and lowercased first, so " WorkTree " becomes worktree; null or any
        // unknown text yields auto.
        return value?.Trim().ToLowerInvariant() switch
        {
            "shared" => "shared",
            "worktree" => "worktree",
            _ => "auto"
        };
    }
}
