/*
 * Immutable records for profile reads, name lookups, profile updates and avatar uploads.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// AvatarUrl defaults to null, so callers may omit it.
/// </summary>
public sealed record UserProfileResponse(
    string Id,
    string DisplayName,
    string Role,
    bool IsActive,
    DateTimeOffset CreatedAt,
    int PublishedTaskCount,
    int AcceptedTaskCount,
    int CompletedTaskCount,
    string? AvatarUrl = null);

public sealed record ActorNameResponse(
    string Id,
    string DisplayName,
    string? AvatarUrl);

public sealed record UpdateProfileRequest(
    string? DisplayName);

/// <summary>
/// Both members are nullable strings.
/// </summary>
public sealed record UploadAvatarRequest(
    string? ContentType,
    string? Data);
