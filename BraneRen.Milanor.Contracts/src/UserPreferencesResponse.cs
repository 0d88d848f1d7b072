/*
 * Immutable record pairing an actor id with its auto-approve-applications flag.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record UserPreferencesResponse(string ActorId, bool AutoApproveApplications);
