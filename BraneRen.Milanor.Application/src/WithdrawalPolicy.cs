/*
 * Holds the withdrawal rules: amount limits, daily caps counted on a Beijing-time business day,
 * and an optional daily application window. Each check has an overload that uses DefaultSettings,
 * which is built from the constants here, and an overload that takes configured settings. The
 * validators report a broken rule by throwing DomainValidationException. Snapshot combines the
 * same calculations into the rules response that clients read. Business days and windows are
 * computed with a fixed +08:00 offset, and TimeZone is only reported.
 */
using System.Globalization;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public static class WithdrawalPolicy
{
    public const string Version = "2026-11-06";
    public const string Currency = "CNY";
    public const string TimeZone = "Asia/Shanghai";
    public const decimal MinimumAmount = 1m;
    public const decimal MaximumPerRequest = 2000m;
    public const decimal MaximumDailyAmount = 5000m;
    public const int MaximumDailyRequests = 3;
    public const decimal FeeAmount = 0m;
    public const int ReviewBusinessDays = 1;
    public const int ArrivalMinBusinessDays = 1;
    public const int ArrivalMaxBusinessDays = 3;
    /// <summary>
    /// This is a fixed offset with no daylight-saving rules, matching the reported zone.
    /// </summary>
    private static readonly TimeSpan BusinessOffset = TimeSpan.FromHours(8);
    public static WithdrawalPolicySettings DefaultSettings { get; } = new(
        true,
        MinimumAmount,
        MaximumPerRequest,
        MaximumDailyAmount,
        MaximumDailyRequests,
        ReviewBusinessDays,
        ArrivalMinBusinessDays,
        ArrivalMaxBusinessDays,
        true,
        null,
        null,
        FeeAmount);

    /// <summary>
    /// For example, an instant at 17:30 UTC is 01:30 at +08:00 on the next calendar day. The
    /// business day is then that day's 00:00 to the following 00:00 at +08:00, and its scope id is
    /// that day in yyyy-MM-dd form.
    /// </summary>
    public static (DateTimeOffset Start, DateTimeOffset End, string ScopeId) GetBusinessDay(DateTimeOffset asOf)
    {
        var beijingTime = asOf.ToOffset(BusinessOffset);
        var start = new DateTimeOffset(
            beijingTime.Year,
            beijingTime.Month,
            beijingTime.Day,
            0,
            0,
            0,
            BusinessOffset);
        return (
            start,
            start.AddDays(1),
            start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    public static void ValidateAmount(decimal amount)
        => ValidateAmount(amount, DefaultSettings);

    public static void ValidateAmount(decimal amount, WithdrawalPolicySettings settings)
    {
        // The scale of a decimal sits in bits 16 to 23 of its fourth element. So 10.50m (scale 2)
        // passes, while 10.005m and even 10.500m (scale 3) are rejected, because trailing zeros
        // count.
        var bits = decimal.GetBits(amount);
        var scale = (bits[3] >> 16) & 0xFF;
        if (scale > 2)
        {
            throw new DomainValidationException("提现金额最多保留两位小数，请修改后提交。");
        }
        // Both bounds are inclusive. With the defaults, 1 and 2000 are accepted, while 0.99 and
        // 2000.01 are not.
        if (amount < settings.MinimumAmount)
        {
            throw new DomainValidationException(
                $"单笔提现至少 {settings.MinimumAmount.ToString("0.##", CultureInfo.InvariantCulture)} 元。");
        }
        if (amount > settings.MaximumPerRequest)
        {
            throw new DomainValidationException(
                $"单笔提现不能超过 {settings.MaximumPerRequest.ToString("0.##", CultureInfo.InvariantCulture)} 元。");
        }
    }

    public static void ValidateDailyUsage(
        decimal amount,
        decimal todayRequestedAmount,
        int todayRequestCount)
        => ValidateDailyUsage(amount, todayRequestedAmount, todayRequestCount, DefaultSettings);

    public static void ValidateDailyUsage(
        decimal amount,
        decimal todayRequestedAmount,
        int todayRequestCount,
        WithdrawalPolicySettings settings)
    {
        // The count is checked first, so a request already made today blocks further requests even
        // if it was rejected. With a limit of 3, a fourth attempt fails once the count reaches 3.
        if (todayRequestCount >= settings.MaximumDailyRequests)
        {
            throw new DomainValidationException(
                $"今日提现申请已达 {settings.MaximumDailyRequests} 次，请在北京时间次日 00:00 后再试；驳回的申请仍计入当日次数。");
        }
        // Hitting the cap exactly is allowed. With the defaults, 4500 already requested plus 500
        // passes, while plus 600 makes 5100 and fails.
        if (todayRequestedAmount + amount > settings.MaximumDailyAmount)
        {
            throw new DomainValidationException(
                $"每日累计提现申请不能超过 {settings.MaximumDailyAmount.ToString("0.##", CultureInfo.InvariantCulture)} 元；驳回的申请仍计入当日额度。");
        }
    }

    public static WithdrawalApplicationWindow GetApplicationWindow(
        WithdrawalPolicySettings settings,
        DateTimeOffset asOf)
    {
        if (!settings.WithdrawalEnabled)
        {
            return new WithdrawalApplicationWindow(false, null, null);
        }
        if (settings.ApplicationsOpenAllDay)
        {
            return new WithdrawalApplicationWindow(true, null, null);
        }
        var startTime = WithdrawalPolicyConfigurationValidation.ParseTime(
            settings.ApplicationStartTime);
        var endTime = WithdrawalPolicyConfigurationValidation.ParseTime(
            settings.ApplicationEndTime);
        // Equal times would leave the window empty or ambiguous, so configuration must always make
        // it non-empty.
        if (startTime == endTime)
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "非全天申请的开始和结束时间不能相同。");
        }

        // Both window edges are built on the local calendar day with seconds set to zero, so any
        // seconds in the configured times are ignored.
        var local = asOf.ToOffset(BusinessOffset);
        var todayStart = new DateTimeOffset(
            local.Year,
            local.Month,
            local.Day,
            startTime.Hour,
            startTime.Minute,
            0,
            BusinessOffset);
        var todayEnd = new DateTimeOffset(
            local.Year,
            local.Month,
            local.Day,
            endTime.Hour,
            endTime.Minute,
            0,
            BusinessOffset);
        // For a same-day window such as 09:00 to 17:00: at 08:00 it is closed and opens at 09:00
        // today, at 12:00 it is open until 17:00, and at 18:00 it is closed until 09:00 tomorrow.
        if (startTime < endTime)
        {
            if (local < todayStart)
            {
                return new WithdrawalApplicationWindow(false, todayStart, null);
            }
            if (local < todayEnd)
            {
                return new WithdrawalApplicationWindow(true, null, todayEnd);
            }
            return new WithdrawalApplicationWindow(false, todayStart.AddDays(1), null);
        }

        // For a window that crosses midnight, such as 22:00 to 06:00: at 23:00 it is open until
        // 06:00 tomorrow, at 03:00 it is open until 06:00 today, and at 12:00 it is closed until
        // 22:00 today.
        if (local >= todayStart)
        {
            return new WithdrawalApplicationWindow(true, null, todayEnd.AddDays(1));
        }
        if (local < todayEnd)
        {
            return new WithdrawalApplicationWindow(true, null, todayEnd);
        }
        return new WithdrawalApplicationWindow(false, todayStart, null);
    }

    public static void ValidateApplicationWindow(
        DateTimeOffset asOf,
        WithdrawalPolicySettings settings)
    {
        // The window is computed first, so a misconfigured window throws its configuration
        // exception even when withdrawals are disabled.
        var window = GetApplicationWindow(settings, asOf);
        if (!settings.WithdrawalEnabled)
        {
            throw new DomainValidationException("平台暂时暂停提现申请，请稍后重新读取提现规则。");
        }
        // When withdrawals are enabled, a closed window always carries an opening time, so the
        // message has a time to show.
        if (!window.IsApplicationOpen)
        {
            throw new DomainValidationException(
                $"当前不在提现申请时段，请在北京时间 {window.NextApplicationOpenAt?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} 后申请。");
        }
    }
    public static WithdrawalRulesResponse Snapshot(
        string actorId,
        decimal availableBalance,
        decimal todayRequestedAmount,
        int todayRequestCount,
        DateTimeOffset asOf)
        => Snapshot(
            actorId,
            availableBalance,
            todayRequestedAmount,
            todayRequestCount,
            asOf,
            DefaultSettings,
            0);

    public static WithdrawalRulesResponse Snapshot(
        string actorId,
        decimal availableBalance,
        decimal todayRequestedAmount,
        int todayRequestCount,
        DateTimeOffset asOf,
        WithdrawalPolicySettings settings,
        long settingsRevision)
    {
        var (_, todayEndsAt, scopeId) = GetBusinessDay(asOf);
        var window = GetApplicationWindow(settings, asOf);
        // The remainder is clamped at zero, so overshooting the cap, for example through rejected
        // requests that still count, never gives negative values.
        var remainingAmount = Math.Max(
            0,
            settings.MaximumDailyAmount - todayRequestedAmount);
        var remainingCount = Math.Max(0, settings.MaximumDailyRequests - todayRequestCount);
        // For example, with the defaults, a balance of 800, 4000 already requested and 1 request
        // made, the remaining amount is 1000 and 2 requests remain. The selectable maximum is then
        // min(800, min(2000, 1000)) = 800.
        var maximumSelectable = remainingCount == 0 || !window.IsApplicationOpen
            ? 0
            : Math.Min(
                Math.Max(0, availableBalance),
                Math.Min(settings.MaximumPerRequest, remainingAmount));
        // A ceiling below the minimum could never be submitted, so it becomes 0. A balance of 0.50
        // therefore yields 0.
        if (maximumSelectable < settings.MinimumAmount)
        {
            maximumSelectable = 0;
        }
        return new WithdrawalRulesResponse(
            actorId,
            Version,
            Currency,
            settings.MinimumAmount,
            settings.MaximumPerRequest,
            settings.MaximumDailyAmount,
            settings.MaximumDailyRequests,
            0,
            TimeZone,
            settings.ApplicationsOpenAllDay,
            settings.ReviewBusinessDays,
            settings.ArrivalMinBusinessDays,
            settings.ArrivalMaxBusinessDays,
            false,
            true,
            true,
            availableBalance,
            todayRequestedAmount,
            todayRequestCount,
            remainingAmount,
            remainingCount,
            maximumSelectable,
            scopeId,
            todayEndsAt,
            asOf,
            settingsRevision,
            settings.WithdrawalEnabled,
            window.IsApplicationOpen,
            settings.ApplicationStartTime,
            settings.ApplicationEndTime,
            window.NextApplicationOpenAt,
            window.NextApplicationCloseAt,
            window.NextApplicationOpenAt ?? window.NextApplicationCloseAt);
    }
}
