namespace BraneRen.Milanor.Client.Core;

/// <summary>
/// A failed call to the Milanor service: the HTTP status and, when the service gave one, its error
/// code. A local refusal before any request uses status 401 with code "not_authenticated".
/// </summary>
public sealed class MilanorApiException(string message, int statusCode, string? code = null) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string? Code { get; } = code;
    public bool IsUnauthorized => StatusCode == 401;
    public bool IsForbidden => StatusCode == 403;
}
