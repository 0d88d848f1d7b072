/*
 * Declares the token, cost and concurrency limits a tenant can be held to, all defaulting to zero,
 * plus a per-window usage snapshot.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace BraneRen.Core.Billing;

public sealed record UsageQuotaPolicy(long DailyTokens = 0, long MonthlyTokens = 0, decimal DailyCostCny = 0, decimal MonthlyCostCny = 0, int MaxConcurrentRuns = 0);
public sealed record QuotaUsage(string TenantId, string Window, long Tokens, decimal CostCny, int ActiveReservations);
