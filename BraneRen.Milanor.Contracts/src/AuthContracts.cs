namespace BraneRen.Milanor.Contracts;

/// <summary>
/// Request body for the teaching login endpoint.
/// </summary>
/// <param name="ActorId">Unique actor identifier for the teaching authentication sample.</param>
/// <param name="Password">Account password. Raw passwords are never returned by the API.</param>
public sealed record LoginRequest(
    string ActorId,
    string Password);

/// <summary>
/// Request body for registering a teaching account.
/// </summary>
/// <param name="ActorId">Unique actor identifier for the teaching authentication sample.</param>
/// <param name="Password">Account password. Raw passwords are stored only as a derived teaching digest.</param>
public sealed record RegisterRequest(
    string ActorId,
    string Password);

/// <summary>
/// Request body for WeChat Mini Program code login.
/// </summary>
/// <param name="Code">
/// The <c>wx.login()</c> code issued by the WeChat Mini Program client. The backend exchanges this code with
/// WeChat's official session service using its own AppID and AppSecret; the client must never receive either.
/// </param>
public sealed record MiniProgramLoginRequest(string Code);
