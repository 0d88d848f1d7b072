/*
 * Immutable request record that carries only the actor identifier for starting a clarification.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record StartClarificationRequest(string ActorId);
