/*
 * Holds one page of trace records plus the token and flag for fetching the next page.
 */
namespace BraneRen.Core.Evaluation;

public sealed record BraneRenEpisodeTracePage(
    IReadOnlyList<BraneRenEpisodeTraceRecord> Records,
    string NextContinuationToken,
    bool HasMore,
    string IndexFingerprint);
