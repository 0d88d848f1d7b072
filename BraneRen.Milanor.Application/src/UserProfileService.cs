/*
 * Builds and updates user profiles from the actor directory, adding task counts derived from the
 * task repository. Each update method returns null when the directory reports that it changed
 * nothing. After a successful profile update, the method returns a fresh result from GetAsync.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class UserProfileService(
    IActorDirectory actorDirectory,
    ITaskRepository taskRepository,
    INicknamePolicy nicknamePolicy) : IUserProfileService
{
    public async Task<UserProfileResponse?> GetAsync(
        string actorId,
        CancellationToken cancellationToken)
    {
        var actor = await actorDirectory.GetAsync(actorId, cancellationToken);
        if (actor is null)
        {
            return null;
        }
        // Every task is loaded, and the counts are computed in memory.
        var tasks = await taskRepository.ListAsync(null, cancellationToken);
        var requested = tasks.Count(task =>
            string.Equals(task.RequesterId, actorId, StringComparison.Ordinal));
        // A task counts once even if the actor holds several assignments on it. Rejected,
        // withdrawn and cancelled assignments are ignored.
        var supplied = tasks.Count(task =>
            task.Assignments.Any(assignment =>
                string.Equals(assignment.SupplierId, actorId, StringComparison.Ordinal)
                && assignment.Status is not (AssignmentStatus.Rejected
                    or AssignmentStatus.Withdrawn
                    or AssignmentStatus.Cancelled)));
        // Because && binds tighter than ||, a task counts here when the actor requested it and it
        // is completed or cancelled, or when the actor holds an accepted assignment on it,
        // whatever the task's status.
        var closed = tasks.Count(task =>
            string.Equals(task.RequesterId, actorId, StringComparison.Ordinal)
            && task.Status is MilanorTaskStatus.Completed or MilanorTaskStatus.Cancelled
            || task.Assignments.Any(assignment =>
                string.Equals(assignment.SupplierId, actorId, StringComparison.Ordinal)
                && assignment.Status == AssignmentStatus.Accepted));
        return new UserProfileResponse(
            actor.Id,
            DisplayNameOf(actor),
            actor.Role.ToString(),
            actor.IsActive,
            actor.CreatedAt,
            requested,
            supplied,
            closed,
            AvatarUrlOf(actor));
    }

    public async Task<UserProfileResponse?> UpdateDisplayNameAsync(
        string actorId,
        string displayName,
        CancellationToken cancellationToken)
    {
        // The normalized name is what gets validated, checked for uniqueness and stored. The
        // uniqueness query passes actorId, so the actor's own current name is not reported as
        // taken.
        var normalized = nicknamePolicy.Normalize(displayName);
        var validation = nicknamePolicy.Validate(normalized);
        if (validation is not null)
        {
            throw new DomainValidationException(validation);
        }
        if (await actorDirectory.IsDisplayNameTakenAsync(normalized, actorId, cancellationToken))
        {
            throw new NicknameConflictException(normalized);
        }
        var updated = await actorDirectory.SetDisplayNameAsync(
            actorId,
            normalized,
            cancellationToken);
        // The profile is re-read rather than patched, so the counts and avatar URL are current.
        return updated ? await GetAsync(actorId, cancellationToken) : null;
    }

    public async Task<UserProfileResponse?> SetAvatarFileAsync(
        string actorId,
        string? avatarFile,
        CancellationToken cancellationToken)
        => await actorDirectory.SetAvatarFileAsync(actorId, avatarFile, cancellationToken)
            ? await GetAsync(actorId, cancellationToken)
            : null;

    public async Task<UserPreferencesResponse?> GetPreferencesAsync(
        string actorId,
        CancellationToken cancellationToken)
    {
        var actor = await actorDirectory.GetAsync(actorId, cancellationToken);
        return actor is null
            ? null
            : new UserPreferencesResponse(actor.Id, actor.AutoApproveApplications);
    }

    public async Task<UserPreferencesResponse?> UpdatePreferencesAsync(
        string actorId,
        bool autoApproveApplications,
        CancellationToken cancellationToken)
    {
        var updated = await actorDirectory.SetAutoApproveApplicationsAsync(
            actorId,
            autoApproveApplications,
            cancellationToken);
        // The preference is echoed from the input, not re-read from the directory.
        return updated ? new UserPreferencesResponse(actorId, autoApproveApplications) : null;
    }

    public async Task<IReadOnlyList<ActorNameResponse>> ListNamesAsync(
        IReadOnlyCollection<string> actorIds,
        CancellationToken cancellationToken)
    {
        var actors = await actorDirectory.ListByIdsAsync(actorIds, cancellationToken);
        return actors.Select(actor => new ActorNameResponse(
            actor.Id,
            DisplayNameOf(actor),
            AvatarUrlOf(actor))).ToArray();
    }

    /// <summary>
    /// An actor without a usable display name is shown by its id.
    /// </summary>
    private static string DisplayNameOf(MilanorActorRecord actor)
        => string.IsNullOrWhiteSpace(actor.DisplayName) ? actor.Id : actor.DisplayName;

    /// <summary>
    /// Clients get a relative API path built from the escaped id, never the stored file name. The
    /// URL is null when no avatar file is set.
    /// </summary>
    private static string? AvatarUrlOf(MilanorActorRecord actor)
        => string.IsNullOrWhiteSpace(actor.AvatarFile)
            ? null
            : $"/api/milanor/users/{Uri.EscapeDataString(actor.Id)}/avatar";
}
