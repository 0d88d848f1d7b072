/*
 * Immutable record of whether one actor holds a named permission, with update time.
 */
namespace BraneRen.Milanor.Application;

public sealed record ActorPermissionRecord(
    string ActorId,
    string Permission,
    bool Granted,
    DateTimeOffset UpdatedAt);
