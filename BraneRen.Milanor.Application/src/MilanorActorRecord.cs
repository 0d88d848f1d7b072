/*
 * Immutable record of an actor's identity, role, active flag, creation details and optional
 * profile settings.
 */
namespace BraneRen.Milanor.Application;

public sealed record MilanorActorRecord(
    string Id,
    MilanorActorRole Role,
    bool IsActive,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    string? DisplayName = null,
    string? AvatarFile = null,
    bool AutoApproveApplications = false);
