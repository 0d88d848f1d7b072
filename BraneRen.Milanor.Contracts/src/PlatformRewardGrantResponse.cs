/*
 * Immutable response records for platform reward grants, both one at a time and as a page.
 */
namespace BraneRen.Milanor.Contracts;

public sealed record PlatformRewardGrantResponse(
    Guid Id,
    Guid RuleId,
    string EventType,
    string RuleTitle,
    string ActorId,
    Guid? TaskId,
    decimal Amount,
    string Currency,
    DateTimeOffset GrantedAt);

/// <summary>
/// Adds Total, Page and PageSize for paging, plus TodayTotal and DailyCap amounts.
/// </summary>
public sealed record PlatformRewardGrantPageResponse(
    IReadOnlyList<PlatformRewardGrantResponse> Items,
    int Total,
    int Page,
    int PageSize,
    decimal TodayTotal,
    decimal DailyCap);
