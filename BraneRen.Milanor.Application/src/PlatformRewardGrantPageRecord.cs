/*
 * Holds one page of reward grant records plus paging counts, today's total and daily cap.
 */
namespace BraneRen.Milanor.Application;

public sealed record PlatformRewardGrantPageRecord(
    IReadOnlyList<PlatformRewardGrantRecord> Items,
    int Total,
    int Page,
    int PageSize,
    decimal TodayTotal,
    decimal DailyCap);
