/*
 * Immutable record giving an actor's identifier, role, active flag and creation time.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record ActorResponse(string Id, string Role, bool IsActive, DateTimeOffset CreatedAt);
