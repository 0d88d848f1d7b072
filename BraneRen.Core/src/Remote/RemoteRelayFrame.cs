/*
 * Immutable relay message with a version (default 1), a string Type (default empty) and four
 * nullable payload slots.
 */
namespace BraneRen.Core.Remote;

public sealed record RemoteRelayFrame
{
    public int Version { get; init; } = 1;
    public string Type { get; init; } = "";
    public RemoteCommandEnvelope? Command { get; init; }
    public RemoteCommandResult? Result { get; init; }
    public RemoteEventEnvelope? Event { get; init; }
    public RemoteGrantCheck? GrantCheck { get; init; }
}
