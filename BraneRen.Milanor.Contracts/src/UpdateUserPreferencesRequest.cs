/*
 * Immutable request record carrying only the auto-approve-applications preference flag.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record UpdateUserPreferencesRequest(bool AutoApproveApplications);
