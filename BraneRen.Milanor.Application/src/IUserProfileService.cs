/*
 * Covers an actor's profile and preferences: reading the profile, changing the display name or
 * avatar file, reading preferences and setting the auto-approve-applications flag, and resolving
 * names for a collection of actor ids. Each profile or preference change returns the full response
 * type.
 */
using BraneRen.Milanor.Contracts;

namespace BraneRen.Milanor.Application;

public interface IUserProfileService
{
    Task<UserProfileResponse> GetAsync(string actorId, CancellationToken cancellationToken);
    Task<UserProfileResponse> UpdateDisplayNameAsync(string actorId, string displayName, CancellationToken cancellationToken);
    Task<UserProfileResponse> SetAvatarFileAsync(string actorId, string avatarFile, CancellationToken cancellationToken);

    Task<UserPreferencesResponse> GetPreferencesAsync(string actorId, CancellationToken cancellationToken);
    Task<UserPreferencesResponse> UpdatePreferencesAsync(
        string actorId, bool autoApproveApplications, CancellationToken cancellationToken);

    Task<IReadOnlyList<ActorNameResponse>> ListNamesAsync(
        IReadOnlyCollection<string> actorIds,
        CancellationToken cancellationToken);
}
