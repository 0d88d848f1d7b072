/*
 * Health response: a status string plus an optional service name, null by default.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record ServiceHealthResponse(string Status, string? Service = null);
