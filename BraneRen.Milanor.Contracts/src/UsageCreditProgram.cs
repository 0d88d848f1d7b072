/*
 * Defines two withdrawal policy records: a settings shape whose core fields must appear in JSON
 * read by System.Text.Json, and a response shape that repeats those fields with revision, update
 * details and extra settings.
 */
namespace BraneRen.Milanor.Contracts;

/// <summary>
/// System.Text.Json throws a JsonException when any of the nine JsonRequired properties is missing
/// from the input. The two application time strings and FeeAmount may be omitted, and FeeAmount is
/// 0 when left out of the constructor call.
/// </summary>
public sealed record WithdrawalPolicySettings(
    [property: System.Text.Json.Serialization.JsonRequired] bool WithdrawalEnabled,
    [property: System.Text.Json.Serialization.JsonRequired] decimal MinimumAmount,
    [property: System.Text.Json.Serialization.JsonRequired] decimal MaximumPerRequest,
    [property: System.Text.Json.Serialization.JsonRequired] decimal MaximumDailyAmount,
    [property: System.Text.Json.Serialization.JsonRequired] int MaximumDailyRequests,
    [property: System.Text.Json.Serialization.JsonRequired] int ReviewBusinessDays,
    [property: System.Text.Json.Serialization.JsonRequired] int ArrivalMinBusinessDays,
    [property: System.Text.Json.Serialization.JsonRequired] int ArrivalMaxBusinessDays,
    [property: System.Text.Json.Serialization.JsonRequired] bool ApplicationsOpenAllDay,
    string ApplicationStartTime,
    string ApplicationEndTime,
    decimal FeeAmount = 0);

/// <summary>
/// Currency, TimeZone and the three trailing flags have no counterpart in WithdrawalPolicySettings.
/// </summary>
public sealed record WithdrawalPolicyConfigurationResponse(
    long Revision,
    string PolicyVersion,
    DateTimeOffset UpdatedAt,
    string UpdatedBy,
    bool WithdrawalEnabled,
    decimal MinimumAmount,
    decimal MaximumPerRequest,
    decimal MaximumDailyAmount,
    int MaximumDailyRequests,
    int ReviewBusinessDays,
    int ArrivalMinBusinessDays,
    int ArrivalMaxBusinessDays,
    bool ApplicationsOpenAllDay,
    string ApplicationStartTime,
    string ApplicationEndTime,
    decimal FeeAmount,
    string Currency,
    string TimeZone,
    bool ExcludesPublicHolidays,
    bool ManualPayout,
    bool RejectedRequestsCountTowardDailyLimits);
