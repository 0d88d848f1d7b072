/*
 * Re-ranks one page of task search results using the user's saved business memory, without
 * dropping or filtering any result. ApplyToPage first checks which constraints the current search
 * already states. It uses remembered skills only when no work is given, and remembered service
 * areas only when no location is given. Each result gains one point and one reason for each
 * related memory item, up to three. The page is then reordered so results with more added matches
 * come first. HasAssociation decides whether a memory item relates to a task.
 */
using System.Text.Json;
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

/// <summary>Applies the intersection of confirmed user memory and an exact search.  It never invents interests or relaxes pricing, location, or schedule constraints.</summary>
public static class BusinessMemoryPreferences
{
    public static TaskSearchResponse ApplyToPage(
        TaskSearchResponse page,
        UserBusinessMemoryResponse memory,
        IReadOnlyDictionary<string, JsonElement> currentFields,
        string? currentTaskTypeKey = null)
    {
        // A null or disabled memory, an empty memory list or an empty page all return the same
        // page instance unchanged.
        if (memory is null || !memory.Enabled || memory.Items.Count == 0 || page.Items.Count == 0) return page;

        // Any non-blank service, goal, task or asset_kind field counts as stated work. So does a
        // non-generic task type key. Field names are compared case-insensitively.
        var hasCurrentWork = new[] { "service", "goal", "task", "asset_kind" }
                .Any(field => currentFields.Any(entry => string.Equals(entry.Key, field, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(TaskMatching.FlattenValue(entry.Value))))
            || (!string.IsNullOrWhiteSpace(currentTaskTypeKey) && !string.Equals(currentTaskTypeKey, "generic", StringComparison.OrdinalIgnoreCase));
        var hasCurrentLocation = currentFields.Any(entry => string.Equals(entry.Key, "location", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(TaskMatching.FlattenValue(entry.Value)));
        var preferences = memory.Items.Where(item =>
            (item.Category == "skills" && !hasCurrentWork) ||
            (item.Category == "service_area" && !hasCurrentLocation)).ToArray();
        if (preferences.Length == 0) return page;

        var ranked = page.Items.Select(match =>
        {
            // At most three items count, so the score can rise by at most 3. For example, a task
            // matching two skills ends with Score + 2 and two extra reasons.
            var related = preferences.Where(item => HasAssociation(match.Task, item)).Take(3).ToArray();
            var reason = related.Select(item => item.Category == "skills"
                ? $"与你记录的能力相关：{item.Content}" : $"与你记录的常用服务区域相符：{item.Content}");
            // Unrelated matches are passed through as the same instance. Distinct removes a reason
            // when two memory items with equal content produce the same text.
            return (Match: related.Length == 0 ? match : match with
            {
                Score = match.Score + related.Length,
                Reasons = match.Reasons.Concat(reason).Distinct(StringComparer.Ordinal).ToArray()
            }, Added: related.Length);
        }).ToArray();
        // OrderByDescending is stable, so results with equal Added counts keep the search order.
        // If nothing matched, the page is returned unchanged.
        return ranked.Any(item => item.Added > 0)
            ? page with { Items = ranked.OrderByDescending(item => item.Added).Select(item => item.Match).ToArray() }
            : page;
    }

    private static bool HasAssociation(TaskResponse task, BusinessMemoryItem memory)
    {
        // Service areas match only on a Geo comparison against the task's location requirement.
        // Any outcome other than Matched counts as unrelated.
        if (memory.Category == "service_area")
            return TaskMatching.Match(MatchKind.Geo, TaskMatching.ReadRequirement(task.RequirementsJson, "location"), memory.Content)
                == MatchOutcome.Matched;
        var text = string.Join('\n', new[] { task.Title, task.Description,
            TaskMatching.ReadRequirement(task.RequirementsJson, "service"),
            TaskMatching.ReadRequirement(task.RequirementsJson, "goal") });
        // Single-character terms are dropped. A skill relates to the task if any remaining term
        // text-matches the title, description, service or goal.
        return TaskMatching.SplitTerms(memory.Content).Where(term => term.Length >= 2)
            .Any(term => TaskMatching.Match(MatchKind.Text, text, term) == MatchOutcome.Matched);
    }
}
