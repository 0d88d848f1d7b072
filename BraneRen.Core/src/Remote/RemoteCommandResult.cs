/*
 * Immutable result of a remote command, where the payload, error fields and grant revision may be
 * omitted.
 */
namespace BraneRen.Core.Remote;

public sealed record RemoteCommandResult(
    string CommandId,
    string State,
    string? PayloadJson = null,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    long GrantRevision = 0);
