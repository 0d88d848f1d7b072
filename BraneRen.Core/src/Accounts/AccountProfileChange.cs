using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BraneRen.Core.Accounts;

/// <summary>
/// A profile mutation. Avatar bytes are process-local and are excluded from JSON serialization.
/// </summary>
public sealed record AccountProfileChange
{
    public bool UpdateDisplayName { get; init; }
    public string? DisplayName { get; init; }
    public bool RemoveAvatar { get; init; }
    public bool ImportIfMissing { get; init; }
    /// <summary>
    /// ExpectedRevision is nullable, so a change may be sent with no revision to compare against.
    /// </summary>
    public long? ExpectedRevision { get; init; }
    [JsonIgnore] public byte[]? AvatarImage { get; init; }
}
