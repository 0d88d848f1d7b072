/*
 * Request and response records for a WeChat login that is started, then polled with a token.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record WeChatLoginSessionRequest(string Client);

public sealed record WeChatLoginSessionResponse(
    string PollToken,
    string AttemptId,
    DateTimeOffset ExpiresAt,
    int PollIntervalSeconds,
    string AuthorizationUrl);

public sealed record WeChatLoginPollRequest(string PollToken);

/// <summary>
/// Login is optional and defaults to null, so a bare status can be returned.
/// </summary>
public sealed record WeChatLoginStatusResponse(string Status, LoginResponse? Login = null);
