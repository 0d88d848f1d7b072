/*
 * Result of a ledger call: verdict, reason code, reservation key, usage and policy.
 */
namespace BraneRen.Core.Billing;

public sealed record QuotaDecision(
    bool Allowed,
    string Code,
    string Message,
    string ReservationId,
    QuotaUsage Usage,
    UsageQuotaPolicy Policy);
