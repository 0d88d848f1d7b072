/*
 * Immutable records for a local session identity and tool grants, from request to stored info to
 * issued token.
 */
namespace BraneRen.Milanor.Agent;

public sealed record LocalSessionIdentity(string ActorId, string ApiBaseUrl, long Generation, DateTimeOffset ExpiresAt);

public sealed record LocalGrantRequest(string ClientName, IReadOnlyList<string> ToolNames, bool CanDelegate, DateTimeOffset ExpiresAt, string? PairingId = null);

/// <summary>
/// Repeats the request fields, adding an Id and a Revoked flag.
/// </summary>
public sealed record LocalGrantInfo(string Id, string ClientName, IReadOnlyList<string> ToolNames, bool CanDelegate, DateTimeOffset ExpiresAt, bool Revoked, string? PairingId = null);

public sealed record IssuedLocalGrant(LocalGrantInfo Grant, string Token);
