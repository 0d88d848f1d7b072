namespace BraneRen.Milanor.Contracts;

public sealed record SynetraDesktopSessionRequest(string Challenge);

public sealed record SynetraDesktopSessionResponse(
    string AttemptId,
    string AuthorizationUrl,
    DateTimeOffset ExpiresAt);

/// <summary>
/// AttemptId is the value returned in SynetraDesktopSessionResponse.
/// </summary>
public sealed record SynetraDesktopRedeemRequest(
    string AttemptId,
    string Verifier,
    string Code);
