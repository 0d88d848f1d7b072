/*
 * Resolution input with result JSON; Complete defaults to true, Approved to null.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record ResolveHumanActionRequest(
    string ResultJson, bool Complete = true, bool? Approved = null);
