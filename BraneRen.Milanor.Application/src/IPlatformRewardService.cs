/*
 * Manages platform reward rules and grants: listing, upserting and enabling rules, paging grants
 * by an optional event type and actor filter, and granting a reward for an event. GrantAsync is
 * the one call that takes no OperationContext; it takes only the event type, an actor id and an
 * optional task.
 */
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public interface IPlatformRewardService
{
    Task<IReadOnlyList<PlatformRewardRuleRecord>> ListRulesAsync(
        string actorId, OperationContext context, CancellationToken cancellationToken);

    Task<PlatformRewardRuleRecord> UpsertRuleAsync(
        string actorId, UpsertPlatformRewardRuleRequest request, OperationContext context,
        CancellationToken cancellationToken);

    Task<PlatformRewardRuleRecord> SetEnabledAsync(
        string actorId, Guid ruleId, bool enabled, OperationContext context,
        CancellationToken cancellationToken);

    Task<PlatformRewardGrantPageRecord> ListGrantsAsync(
        string actorId,
        string? eventType,
        string? actorFilter,
        int page,
        int pageSize,
        OperationContext context,
        CancellationToken cancellationToken);

    Task GrantAsync(
        PlatformRewardEventType eventType, string actorId, Guid? taskId, CancellationToken cancellationToken);
}
