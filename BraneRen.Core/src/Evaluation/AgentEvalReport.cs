/*
 * Holds the result of one agent regression evaluation run (per-case scores, rates, latency
 * percentiles, token totals and an optional manifest) and renders it as indented JSON.
 */
using System.Text.Json;

namespace BraneRen.Core.Evaluation;

/// <summary>
/// Agent 级回归评测报告。
/// </summary>
public sealed record AgentEvalReport(
    string SuiteName,
    string SuiteVersion,
    int TotalCases,
    int PassedCases,
    double TaskSuccessRate,
    double PolicyViolationRate,
    double RecoverySuccessRate,
    double TraceCompletenessRate,
    double ToolArgumentErrorRate,
    double DuplicateSideEffectRate,
    TimeSpan P50Latency,
    TimeSpan P95Latency,
    long TotalInputTokens,
    long TotalOutputTokens,
    IReadOnlyList<AgentEvalScore> Scores)
{
    /// <summary>
    /// 评测运行清单。
    /// </summary>
    public AgentEvalManifest? Manifest { get; init; }

    /// <summary>
    /// Web defaults write property names in camelCase, and an unset Manifest is written as null
    /// rather than left out.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this, new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    });
}
