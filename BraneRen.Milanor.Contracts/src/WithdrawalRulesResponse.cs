/*
 * Describes, as JSON with snake_case field names, an actor's withdrawal limits and fee, its review
 * and arrival times in business days, its open-hours window, and a snapshot of its balance and use
 * of the day's limits. The record only carries data and holds no logic, so none of the values are
 * derived or checked here. The limit, usage and remaining fields are filled independently by
 * whoever builds the record, and the usage fields pair with BusinessDate, ResetsAt and AsOf.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// The property target puts each JsonPropertyName on the generated property rather than the
/// constructor parameter, which is where System.Text.Json reads it. The last seven parameters are
/// optional, so callers may leave them out and get revision 0, withdrawals enabled, applications
/// open, and null window times and change instants. Amounts use decimal rather than double, so
/// values such as 0.10 are held exactly.
/// </summary>
public sealed record WithdrawalRulesResponse(
    [property: JsonPropertyName("actor_id")]
    string ActorId,
    [property: JsonPropertyName("policy_version")]
    string PolicyVersion,
    [property: JsonPropertyName("currency")]
    string Currency,
    [property: JsonPropertyName("minimum_amount")]
    decimal MinimumAmount,
    [property: JsonPropertyName("maximum_per_request")]
    decimal MaximumPerRequest,
    [property: JsonPropertyName("maximum_daily_amount")]
    decimal MaximumDailyAmount,
    [property: JsonPropertyName("maximum_daily_requests")]
    int MaximumDailyRequests,
    [property: JsonPropertyName("fee_amount")]
    decimal FeeAmount,
    [property: JsonPropertyName("time_zone")]
    string TimeZone,
    [property: JsonPropertyName("applications_open_all_day")]
    bool ApplicationsOpenAllDay,
    [property: JsonPropertyName("review_business_days")]
    int ReviewBusinessDays,
    [property: JsonPropertyName("arrival_min_business_days")]
    int ArrivalMinBusinessDays,
    [property: JsonPropertyName("arrival_max_business_days")]
    int ArrivalMaxBusinessDays,
    [property: JsonPropertyName("excludes_public_holidays")]
    bool ExcludesPublicHolidays,
    [property: JsonPropertyName("manual_payout")]
    bool ManualPayout,
    [property: JsonPropertyName("rejected_requests_count_toward_daily_limits")]
    bool RejectedRequestsCountTowardDailyLimits,
    [property: JsonPropertyName("available_balance")]
    decimal AvailableBalance,
    [property: JsonPropertyName("today_requested_amount")]
    decimal TodayRequestedAmount,
    [property: JsonPropertyName("today_request_count")]
    int TodayRequestCount,
    [property: JsonPropertyName("remaining_daily_amount")]
    decimal RemainingDailyAmount,
    [property: JsonPropertyName("remaining_daily_requests")]
    int RemainingDailyRequests,
    [property: JsonPropertyName("maximum_available_amount")]
    decimal MaximumAvailableAmount,
    [property: JsonPropertyName("business_date")]
    string BusinessDate,
    [property: JsonPropertyName("resets_at")]
    DateTimeOffset ResetsAt,
    [property: JsonPropertyName("as_of")]
    DateTimeOffset AsOf,
    [property: JsonPropertyName("settings_revision")]
    long SettingsRevision = 0,
    [property: JsonPropertyName("withdrawal_enabled")]
    bool WithdrawalEnabled = true,
    [property: JsonPropertyName("is_application_open")]
    bool IsApplicationOpen = true,
    [property: JsonPropertyName("application_start_time")]
    string? ApplicationStartTime = null,
    [property: JsonPropertyName("application_end_time")]
    string? ApplicationEndTime = null,
    [property: JsonPropertyName("next_application_open_at")]
    DateTimeOffset? NextApplicationOpenAt = null,
    [property: JsonPropertyName("next_application_close_at")]
    DateTimeOffset? NextApplicationCloseAt = null,
    [property: JsonPropertyName("next_application_status_change_at")]
    DateTimeOffset? NextApplicationStatusChangeAt = null);
