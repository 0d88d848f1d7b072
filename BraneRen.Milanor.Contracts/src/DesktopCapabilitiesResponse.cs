/*
 * Response listing the action names available to one actor identifier.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record DesktopCapabilitiesResponse(string ActorId, IReadOnlyList<string> Actions);
