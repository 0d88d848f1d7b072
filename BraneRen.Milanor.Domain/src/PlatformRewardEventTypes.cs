/*
 * Parses reward event names from text into PlatformRewardEventType and gives the three listed
 * events a readable label.
 */
namespace BraneRen.Milanor.Domain;

public static class PlatformRewardEventTypes
{
    public static bool TryParse(string? value, out PlatformRewardEventType eventType)
    {
        eventType = default;
        // Blank input fails at once; IsDefined rejects numeric strings such as "99", which
        // Enum.TryParse accepts even when no member has that value.
        return !string.IsNullOrWhiteSpace(value)
               && Enum.TryParse(value.Trim(), ignoreCase: true, out eventType)
               && Enum.IsDefined(eventType);
    }

    public static string Describe(PlatformRewardEventType eventType)
        => eventType switch
        {
            PlatformRewardEventType.PublishTask => "完成发布任务",
            PlatformRewardEventType.ClaimTask => "完成接取任务",
            PlatformRewardEventType.CompleteTask => "完成任务并通过验收",
            _ => eventType.ToString()
        };
}
