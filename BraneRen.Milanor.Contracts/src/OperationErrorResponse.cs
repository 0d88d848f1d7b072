/*
 * Immutable record pairing an error code and message with the request's identifier.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record OperationErrorResponse(
    string Code,
    string Message,
    string RequestId);
