/*
 * Immutable description of one evaluation case: id, version, task, seed and optional tags.
 */
using System.Security.Cryptography;

namespace BraneRen.Core.Evaluation;

public sealed record AgentEvalCase(
    string CaseId,
    string Version,
    string Task,
    string Seed,
    IReadOnlyDictionary<string, string>? Tags = null);
