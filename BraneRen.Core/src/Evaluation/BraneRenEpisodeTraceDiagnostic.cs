/*
 * Carries a coded, severity-rated message tied to a path and line, optionally to a trace.
 */
namespace BraneRen.Core.Evaluation;

public sealed record BraneRenEpisodeTraceDiagnostic(
    string Code,
    BraneRenEpisodeTraceDiagnosticSeverity Severity,
    string Path,
    long LineNumber,
    string Message,
    string? TraceId = null);
