/*
 * Turns a bearer token into the request's actor, builds the operation context handlers receive,
 * and converts known application exceptions into JSON error responses. The session middleware only
 * stores the resolved actor in HttpContext.Items. Actor and Context read it back and throw
 * SessionExpiredException when it is absent, which UseMilanorErrors turns into a 401 only if it
 * runs outside the code that asks for the actor.
 */
using System.Text.Json;
using BraneRen.Milanor.Application;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Server;

/// <summary>Sessions from bearer tokens, the operation context of a request, and error answers.</summary>
public static class HttpPipeline
{
    /// <summary>
    /// Key under which the session middleware leaves the resolved actor id in HttpContext.Items for
    /// Actor to read.
    /// </summary>
    private const string ActorKey = "milanor.actor";

    /// <summary>Resolves the bearer token to its actor; routes that need one ask for it.</summary>
    public static IApplicationBuilder UseMilanorSessions(this IApplicationBuilder app) => app.Use(async (http, next) =>
    {
        var header = http.Request.Headers.Authorization.ToString();
        // The scheme match ignores case, and the token is everything after the seven-character
        // "Bearer " prefix, trimmed. Another scheme or an unresolved token leaves the request
        // anonymous instead of rejecting it.
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && http.RequestServices.GetRequiredService<SessionTokens>().Resolve(header[7..].Trim()) is { } actor)
            http.Items[ActorKey] = actor;
        await next(http);
    });

    /// <summary>Maps the application's exceptions to OperationErrorResponse with the matching status.</summary>
    public static IApplicationBuilder UseMilanorErrors(this IApplicationBuilder app) => app.Use(async (http, next) =>
    {
        // The exception filter rewrites an exception only if Classify maps it and no response
        // bytes have been sent yet; anything else propagates unchanged.
        try
        {
            await next(http);
        }
        catch (Exception exception) when (!http.Response.HasStarted && Classify(exception) is { } error)
        {
            // Drops headers and buffered body the handler may already have set, so only the error
            // JSON is returned.
            http.Response.Clear();
            http.Response.StatusCode = error.Status;
            await http.Response.WriteAsJsonAsync(new OperationErrorResponse(error.Code, exception.Message, RequestId(http)));
        }
    });

    /// <summary>
    /// A missing or non-string item means no session was resolved for this request.
    /// </summary>
    public static string Actor(HttpContext http) => http.Items[ActorKey] as string ?? throw new SessionExpiredException();

    /// <summary>
    /// The idempotency key is optional and is null when the header is absent.
    /// </summary>
    public static OperationContext Context(HttpContext http)
        => new(Actor(http), RequestId(http), http.Request.Headers["Idempotency-Key"].FirstOrDefault());

    /// <summary>
    /// A client-supplied X-Request-Id takes precedence over the server's own trace identifier, so
    /// error bodies echo the caller's id.
    /// </summary>
    private static string RequestId(HttpContext http) => http.Request.Headers["X-Request-Id"].FirstOrDefault() ?? http.TraceIdentifier;

    /// <summary>
    /// The first matching arm wins. Null means the exception is not an application error, so
    /// UseMilanorErrors lets it propagate.
    /// </summary>
    private static (int Status, string Code)? Classify(Exception exception) => exception switch
    {
        SessionExpiredException => (401, "session_expired"),
        UnauthorizedAccessException => (401, "invalid_credentials"),
        ForbiddenOperationException => (403, "forbidden"),
        KeyNotFoundException => (404, "not_found"),
        IdempotencyConflictException => (409, "idempotency_conflict"),
        NicknameConflictException => (409, "nickname_conflict"),
        ConcurrencyConflictException or BusinessMemoryRevisionConflictException or WithdrawalPolicyChangedException
            or WithdrawalPolicyConfigurationConflictException or BusinessAgentLeaseConflictException => (409, "concurrency_conflict"),
        DomainValidationException or BusinessMemoryValidationException or ArgumentException or FormatException
            or JsonException or BadHttpRequestException => (400, "validation_failed"),
        ModelUnavailableException => (503, "model_unavailable"),
        ProviderNotConfiguredException => (503, "provider_unavailable"),
        _ => null
    };
}
