/*
 * Declares shared contracts: a withdrawal-policy update payload whose marked fields must appear in
 * the JSON that System.Text.Json deserializes, and a run-token limit constant.
 */
using System.Text.Json.Serialization;

namespace BraneRen.Milanor.Contracts;

/// <summary>
/// If a JsonRequired field is missing, deserialization throws instead of quietly defaulting it to
/// false or zero. ExpectedRevision, the two time strings, Reason and FeeAmount are not checked this
/// way.
/// </summary>
public sealed record UpdateWithdrawalPolicyConfigurationRequest(
    long? ExpectedRevision,
    [property: JsonRequired] bool WithdrawalEnabled,
    [property: JsonRequired] decimal MinimumAmount,
    [property: JsonRequired] decimal MaximumPerRequest,
    [property: JsonRequired] decimal MaximumDailyAmount,
    [property: JsonRequired] int MaximumDailyRequests,
    [property: JsonRequired] int ReviewBusinessDays,
    [property: JsonRequired] int ArrivalMinBusinessDays,
    [property: JsonRequired] int ArrivalMaxBusinessDays,
    [property: JsonRequired] bool ApplicationsOpenAllDay,
    string ApplicationStartTime,
    string ApplicationEndTime,
    string? Reason = null,
    decimal FeeAmount = 0m);

public static class DesktopInferenceLimits
{
    /// <summary>
    /// Equals 2^15.
    /// </summary>
    public const int MaximumRunTokens = 32_768;
}
