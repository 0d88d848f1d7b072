/*
 * Defines the stored intake run record and merges its conversation history, combining persisted
 * and newly supplied turns into one normalized, de-duplicated list capped to the most recent
 * turns.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

/// <summary>Rebuildable association store; the HTTP/model service remains optional.</summary>
public sealed record TaskIntakeRunRecord(
    Guid Id,
    string ActorId,
    string TaskTypeKey,
    Guid? TaskTemplateVersionId,
    string Status,
    string ValuesJson,
    IReadOnlyList<string> MissingFields,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int Version,
    // Optional for event/store bindings created before hosted-chat turns entered this record.
    IReadOnlyList<ConversationTurn>? Turns = null,
    string? ConversationId = null);

public static class TaskIntakeHistory
{
    public static IReadOnlyList<ConversationTurn> Merge(IReadOnlyList<ConversationTurn>? persisted,
        IReadOnlyList<ConversationTurn>? supplied, int maxTurns = 24)
    {
        var result = new List<ConversationTurn>();
        AddDistinct(result, persisted);
        AddDistinct(result, supplied);
        // Only the newest maxTurns are kept: 20 persisted plus 10 new distinct turns gives 30, so
        // the first 6 are skipped. A maxTurns of zero yields an empty list.
        return result.Count <= maxTurns ? result : result.Skip(result.Count - maxTurns).ToArray();
    }

    private static void AddDistinct(List<ConversationTurn> target, IReadOnlyList<ConversationTurn>? source)
    {
        if (source is null) return;
        foreach (var turn in source)
        {
            // Turns are stored with lowercase role and trimmed content, so duplicates differing
            // only in role case or surrounding whitespace collapse, including repeats within one
            // source.
            var role = turn.Role?.Trim().ToLowerInvariant();
            var content = turn.Content?.Trim();
            if (role is not ("user" or "assistant") || string.IsNullOrWhiteSpace(content) ||
                target.Any(existing => string.Equals(existing.Role, role, StringComparison.OrdinalIgnoreCase) &&
                                       string.Equals(existing.Content, content, StringComparison.Ordinal)))
                continue;
            target.Add(new ConversationTurn(role, content));
        }
    }
}
