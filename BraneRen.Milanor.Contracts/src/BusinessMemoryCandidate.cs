/*
 * Immutable record holding a proposed business memory: category, content text and supporting
 * evidence.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record BusinessMemoryCandidate(
    string Category,
    string Content,
    string Evidence);
