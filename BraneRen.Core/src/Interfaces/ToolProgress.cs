/*
 * Carries one chunk of tool output text, flagged as stderr or not.
 */
namespace BraneRen.Core.Interfaces;

public sealed class ToolProgress
{
    public string ToolName { get; init; } = string.Empty;
    public string Delta { get; init; } = string.Empty;
    public string? ActivityId { get; init; }
    public bool IsStderr { get; init; }
    /// <summary>
    /// Set from the UTC clock at construction, in milliseconds since the Unix epoch.
    /// </summary>
    public long TimestampUnixMs { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
