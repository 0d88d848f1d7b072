/*
 * Immutable record returning an access token with its type, expiry, actor id and role.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record LoginResponse(
    string AccessToken,
    string TokenType,
    DateTimeOffset ExpiresAt,
    string ActorId,
    string Role);
