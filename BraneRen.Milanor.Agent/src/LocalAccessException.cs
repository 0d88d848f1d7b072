namespace BraneRen.Milanor.Agent;

/// <summary>
/// A local authorization or runtime refusal. Code is the stable machine-readable reason, such as
/// login_required or stale_authority; the message is shown to the user.
/// </summary>
public sealed class LocalAccessException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
