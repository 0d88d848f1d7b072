/*
 * Pairs an authenticated actor's identifier with its role; instances compare by value.
 */
namespace BraneRen.Milanor.Application;

public sealed record AuthenticatedActor(string Id, MilanorActorRole Role);
