/*
 * Tracks per-tenant token and cost usage in daily and monthly windows, behind one lock. Reserve
 * checks the tenant's policy and adds the estimate to both windows. The caller must then call
 * exactly one of Settle, SettleCommitted or Release with the same tenant and request id. Settle
 * swaps the estimate for the actual amount, and Release removes it. SettleCommitted also rebuilds
 * a zero reservation when none exists and remembers settled keys so that a repeat call does not
 * count twice. Tenant ids are trimmed and lowercased before use.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace BraneRen.Core.Billing;

/// <summary>Fail-closed quota state; durable stores can implement the same contract.</summary>
public sealed class InMemoryQuotaLedger
{
    /// <summary>
    /// Every read and write of the dictionaries below happens under this lock. The helper methods
    /// ending in Unsafe assume it is already held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, UsageQuotaPolicy> _policies = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "tenant:window", where window is a day ("yyyy-MM-dd") or a month ("yyyy-MM").
    /// </summary>
    private readonly Dictionary<string, QuotaUsage> _usage = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "tenant:requestId". An entry lives from Reserve until Settle, SettleCommitted or
    /// Release removes it.
    /// </summary>
    private readonly Dictionary<string, Reservation> _reservations = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each committed settlement key to the time it was recorded. It is pruned at most once an
    /// hour, and entries older than 90 days are dropped.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _committedSettlements = new(StringComparer.Ordinal);
    private DateTimeOffset _nextSettlementCleanup;

    public void SetPolicy(string tenantId, UsageQuotaPolicy policy)
    {
        lock (_gate) _policies[Normalize(tenantId)] = policy;
    }

    public QuotaDecision Reserve(
        string tenantId,
        string requestId,
        long estimatedTokens,
        decimal estimatedCostCny,
        DateTimeOffset nowUtc)
    {
        var tenant = Normalize(tenantId);
        // The request id is not normalized, so request ids that differ only in case are separate
        // reservations.
        var reservationKey = tenant + ":" + requestId;

        lock (_gate)
        {
            var policy = GetPolicyUnsafe(tenant);
            // Repeating a Reserve with the same key is allowed and changes nothing. It returns the
            // existing reservation id without a policy check.
            if (_reservations.TryGetValue(reservationKey, out var existing))
                return new QuotaDecision(true, "idempotent_replay", "The request was already reserved", existing.Id, UsageUnsafe(tenant, nowUtc), policy);

            var daily = UsageUnsafe(tenant, nowUtc);
            var monthly = UsageUnsafe(tenant, nowUtc, monthly: true);
            // Negative estimates are clamped to zero, so they can never free up quota.
            var tokens = Math.Max(0L, estimatedTokens);
            var cost = Math.Max(0m, estimatedCostCny);

            // A limit of 0 or less disables its check. Checks run in the order concurrency, daily
            // tokens, daily cost, monthly tokens, monthly cost, and the first one exceeded decides
            // the denial code. For example, with DailyTokens 10,000, 9,500 already used and an
            // estimate of 600, the total of 10,100 is denied.
            if (policy.MaxConcurrentRuns > 0 && daily.ActiveReservations >= policy.MaxConcurrentRuns)
                return Denied("concurrent_quota_exceeded", "Concurrent run quota exceeded", tenant, policy, daily);
            if (policy.DailyTokens > 0 && daily.Tokens + tokens > policy.DailyTokens)
                return Denied("daily_token_quota_exceeded", "Daily token quota exceeded", tenant, policy, daily);
            if (policy.DailyCostCny > 0 && daily.CostCny + cost > policy.DailyCostCny)
                return Denied("daily_cost_quota_exceeded", "Daily cost quota exceeded", tenant, policy, daily);
            if (policy.MonthlyTokens > 0 && monthly.Tokens + tokens > policy.MonthlyTokens)
                return Denied("monthly_token_quota_exceeded", "Monthly token quota exceeded", tenant, policy, daily);
            if (policy.MonthlyCostCny > 0 && monthly.CostCny + cost > policy.MonthlyCostCny)
                return Denied("monthly_cost_quota_exceeded", "Monthly cost quota exceeded", tenant, policy, daily);

            var reservation = new Reservation(
                reservationKey,
                tenant,
                Window: WindowKey(nowUtc),
                MonthlyWindow: WindowKey(nowUtc, monthly: true),
                Tokens: tokens,
                CostCny: cost);
            // The estimate is charged to both windows at once, so reservations still in flight
            // count against the limits.
            _reservations[reservationKey] = reservation;
            _usage[UsageKey(tenant, reservation.Window)] = daily with
            {
                Tokens = daily.Tokens + reservation.Tokens,
                CostCny = daily.CostCny + reservation.CostCny,
                ActiveReservations = daily.ActiveReservations + 1,
            };
            _usage[UsageKey(tenant, reservation.MonthlyWindow)] = monthly with
            {
                Tokens = monthly.Tokens + reservation.Tokens,
                CostCny = monthly.CostCny + reservation.CostCny,
                ActiveReservations = daily.ActiveReservations + 1
            };
            // The returned usage is the daily window with a live count of active reservations.
            return new QuotaDecision(true, "reserved", "Quota reserved", reservationKey, UsageUnsafe(tenant, nowUtc), policy);
        }
    }

    public QuotaDecision Settle(string tenantId, string requestId, long actualTokens, decimal actualCostCny, DateTimeOffset nowUtc)
        => SettleCore(tenantId, requestId, actualTokens, actualCostCny, nowUtc, recoverCommitted: false);

    /// <summary>Settles usage after the canonical billing row exists, including recovery after a crash.</summary>
    public QuotaDecision SettleCommitted(
        string tenantId,
        string requestId,
        long actualTokens,
        decimal actualCostCny,
        DateTimeOffset usageAt)
        => SettleCore(tenantId, requestId, actualTokens, actualCostCny, usageAt, recoverCommitted: true);

    private QuotaDecision SettleCore(
        string tenantId,
        string requestId,
        long actualTokens,
        decimal actualCostCny,
        DateTimeOffset nowUtc,
        bool recoverCommitted)
    {
        var tenant = Normalize(tenantId);
        var key = tenant + ":" + requestId;
        lock (_gate)
        {
            var policy = GetPolicyUnsafe(tenant);
            // This short-circuit applies only to SettleCommitted. Plain Settle never consults or
            // records committed keys.
            if (recoverCommitted && _committedSettlements.ContainsKey(key))
                return new QuotaDecision(true, "settled", "Quota already settled", key, UsageUnsafe(tenant, nowUtc), policy);

            // Removing the reservation before the counts are recomputed means the active count
            // below excludes it.
            if (!_reservations.Remove(key, out var reservation))
            {
                if (!recoverCommitted)
                    return new QuotaDecision(false, "reservation_not_found", "Quota reservation was not found", key, UsageUnsafe(tenant, nowUtc), policy);

                // A crash can leave a committed billing row after the reservation was lost.
                reservation = new Reservation(
                    key,
                    tenant,
                    WindowKey(nowUtc),
                    WindowKey(nowUtc, monthly: true),
                    Tokens: 0,
                    CostCny: 0m);
            }

            // Uses the reservation's own windows, so a request reserved just before midnight is
            // settled against the day it was reserved.
            var daily = UsageForWindowUnsafe(tenant, reservation.Window);
            var monthly = UsageForWindowUnsafe(tenant, reservation.MonthlyWindow);
            var active = ActiveReservationCountUnsafe(tenant);

            // Replaces the estimate with the actual amount, with a floor of zero. For example,
            // 5,000 used with a 1,000 reservation and 800 actual gives 4,800.
            _usage[UsageKey(tenant, reservation.Window)] = daily with
            {
                Tokens = Math.Max(0, daily.Tokens - reservation.Tokens + Math.Max(0, actualTokens)),
                CostCny = Math.Max(0, daily.CostCny - reservation.CostCny + Math.Max(0, actualCostCny)),
                ActiveReservations = active
            };
            _usage[UsageKey(tenant, reservation.MonthlyWindow)] = monthly with
            {
                Tokens = Math.Max(0, monthly.Tokens - reservation.Tokens + Math.Max(0, actualTokens)),
                CostCny = Math.Max(0, monthly.CostCny - reservation.CostCny + Math.Max(0, actualCostCny)),
                ActiveReservations = active
            };
            if (recoverCommitted)
            {
                // Recording and cleanup are timed by the system clock, not by the usageAt
                // argument.
                var recordedAt = DateTimeOffset.UtcNow;
                if (recordedAt >= _nextSettlementCleanup)
                {
                    foreach (var stale in _committedSettlements
                        .Where(item => item.Value <= recordedAt.AddDays(-90))
                        .ToArray())
                        _committedSettlements.Remove(stale.Key);
                    _nextSettlementCleanup = recordedAt.AddHours(1);
                }
                // Records the key so that a repeated SettleCommitted returns "already settled"
                // instead of adding the usage again.
                _committedSettlements[key] = recordedAt;
            }

            return new QuotaDecision(true, "settled", "Quota settled", key, UsageUnsafe(tenant, nowUtc), policy);
        }
    }

    public bool Release(string tenantId, string requestId, DateTimeOffset nowUtc)
    {
        var key = Normalize(tenantId) + ":" + requestId;
        lock (_gate)
        {
            // Returns false when the key was never reserved or was already settled or released.
            if (!_reservations.Remove(key, out var reservation))
                return false;

            var daily = UsageForWindowUnsafe(reservation.TenantId, reservation.Window);
            var monthly = UsageForWindowUnsafe(reservation.TenantId, reservation.MonthlyWindow);
            var active = ActiveReservationCountUnsafe(reservation.TenantId);
            // Subtracts the whole estimate from both windows, with a floor of zero.
            _usage[UsageKey(reservation.TenantId, reservation.Window)] = daily with
            {
                Tokens = Math.Max(0, daily.Tokens - reservation.Tokens),
                CostCny = Math.Max(0, daily.CostCny - reservation.CostCny),
                ActiveReservations = active
            };
            _usage[UsageKey(reservation.TenantId, reservation.MonthlyWindow)] = monthly with
            {
                Tokens = Math.Max(0, monthly.Tokens - reservation.Tokens),
                CostCny = Math.Max(0, monthly.CostCny - reservation.CostCny),
                ActiveReservations = active
            };
            return true;
        }
    }

    public QuotaUsage GetUsage(string tenantId, DateTimeOffset nowUtc)
    {
        lock (_gate) return UsageUnsafe(Normalize(tenantId), nowUtc);
    }

    private static QuotaDecision Denied(
        string code,
        string message,
        string tenant,
        UsageQuotaPolicy policy,
        QuotaUsage usage)
    {
        BraneRen.Core.Operations.ProductionTelemetry.RecordQuotaDenial(tenant, code);
        return new QuotaDecision(false, code, message, string.Empty, usage, policy);
    }

    private QuotaUsage UsageUnsafe(string tenant, DateTimeOffset nowUtc, bool monthly = false)
    {
        var window = WindowKey(nowUtc, monthly);
        var usage = UsageForWindowUnsafe(tenant, window);
        // The active count is tenant-wide, not tied to the window.
        return usage with { ActiveReservations = ActiveReservationCountUnsafe(tenant) };
    }

    private QuotaUsage UsageForWindowUnsafe(string tenant, string window)
        => _usage.TryGetValue(UsageKey(tenant, window), out var existing)
            ? existing
            : new QuotaUsage(tenant, window, 0, 0m, 0);

    private int ActiveReservationCountUnsafe(string tenant)
        => _reservations.Values.Count(reservation => string.Equals(reservation.TenantId, tenant, StringComparison.Ordinal));

    private UsageQuotaPolicy GetPolicyUnsafe(string tenant)
        => _policies.TryGetValue(tenant, out var policy) ? policy : new UsageQuotaPolicy(0L, 0L, 0m, 0m, 0);

    private static string UsageKey(string tenant, string window) => tenant + ":" + window;

    private static string WindowKey(DateTimeOffset nowUtc, bool monthly = false)
        => monthly ? nowUtc.ToString("yyyy-MM") : nowUtc.ToString("yyyy-MM-dd");

    /// <summary>
    /// For example, " TenantA " becomes "tenanta", and a null or blank id becomes "local".
    /// </summary>
    private static string Normalize(string tenantId)
        => string.IsNullOrWhiteSpace(tenantId) ? "local" : tenantId.Trim().ToLowerInvariant();

    /// <summary>
    /// The window keys are fixed when the reservation is made, so later settlement and release
    /// adjust the windows it was charged to.
    /// </summary>
    private sealed record Reservation(
        string Id,
        string TenantId,
        string Window,
        string MonthlyWindow,
        long Tokens,
        decimal CostCny);
}
