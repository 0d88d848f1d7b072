/*
 * Turns scheduled-task records into the next firing instant as Unix milliseconds. It parses
 * "HH:mm" times of day and "yyyy-MM-ddTHH:mm" one-shot stamps, and checks that each repeat kind
 * carries only its own fields. It then finds the next local wall-clock occurrence after a given
 * now and converts it through the given time zone. All local values are Unspecified-kind DateTimes
 * read against the TimeZoneInfo passed in, and GetLocalNow produces a now in that form.
 * TryComputeNextRun calls Validate first, and its later parsing and non-null dereferences rely on
 * that check having passed.
 */
using System.Globalization;
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Scheduling;

public static class ScheduledTimeCalculator
{
    /// <summary>
    /// Exactly 16 characters, minutes precision, no seconds or offset; TryParseOneShot checks this
    /// length and the 'T' at index 10 before the exact parse.
    /// </summary>
    public const string OneShotFormat = "yyyy-MM-ddTHH:mm";

    public static bool TryParseTimeOfDay(string? raw, out TimeSpan timeOfDay)
    {
        timeOfDay = default;
        // Only the exact "HH:mm" shape passes, so "9:30" fails on length and "09.30" fails on the
        // separator.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length != 5 || raw[2] != ':') return false;
        if (!char.IsAsciiDigit(raw[0]) || !char.IsAsciiDigit(raw[1]) || !char.IsAsciiDigit(raw[3]) || !char.IsAsciiDigit(raw[4])) return false;
        var hour = (raw[0] - '0') * 10 + (raw[1] - '0');
        var minute = (raw[3] - '0') * 10 + (raw[4] - '0');
        // Hours 00 to 23 and minutes 00 to 59 are accepted, so "24:00" is rejected; seconds are
        // always zero.
        if (hour > 23 || minute > 59) return false;
        timeOfDay = new TimeSpan(hour, minute, 0);
        return true;
    }

    public static bool TryParseOneShot(string? raw, out DateTime localWallClock)
    {
        localWallClock = default;
        if (string.IsNullOrWhiteSpace(raw) || raw.Length != 16 || raw[10] != 'T') return false;
        if (!DateTime.TryParseExact(raw, OneShotFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return false;
        // The Kind is forced to Unspecified so ToUnixMs reads the value as a wall clock in the
        // task's zone rather than in machine local time.
        localWallClock = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
        return true;
    }

    /// <summary>
    /// Gives the current wall clock in the zone as Unspecified, which is the form TryComputeNextRun
    /// compares against parsed targets.
    /// </summary>
    public static DateTime GetLocalNow(TimeZoneInfo zone) => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone), DateTimeKind.Unspecified);
    public static DateTime ToLocalWallClock(long unixMs, TimeZoneInfo zone) => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime, zone), DateTimeKind.Unspecified);
    public static long ToUnixMs(DateTime localWallClock, TimeZoneInfo zone)
    {
        // With Unspecified kind, ConvertTimeToUtc below reads the value as a time in the given
        // zone.
        var local = DateTime.SpecifyKind(localWallClock, DateTimeKind.Unspecified);
        // A spring-forward gap means the wall clock does not exist that day, so move one hour past it.
        if (zone.IsInvalidTime(local)) local = local.AddHours(1);
        // A fall-back overlap yields the same wall clock twice; the later occurrence is chosen.
        if (zone.IsAmbiguousTime(local))
            return new DateTimeOffset(local, zone.GetAmbiguousTimeOffsets(local).Max()).ToUnixTimeMilliseconds();
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Returns the first failing rule's code, or null when the record is valid, so the order of
    /// checks decides which code a record with several problems gets.
    /// </summary>
    public static string? Validate(ScheduledTaskRecord task)
    {
        if (string.IsNullOrWhiteSpace(task.Id)) return "missing_id";
        if (string.IsNullOrWhiteSpace(task.Prompt)) return "missing_prompt";
        if (string.IsNullOrWhiteSpace(task.ConversationId)) return "missing_conversation";
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(task.Repeat)) return "invalid_repeat";
        switch (task.Repeat)
        {
            case ScheduledTaskRepeat.Once:
                if (!TryParseOneShot(task.OneShotAtLocal, out _)) return "invalid_one_shot_at_local";
                // A one-shot task uses only its absolute firing time; recurrence fields must stay empty.
                if (task.TimeOfDay is not null || task.DayOfWeek is not null || task.DayOfMonth is not null) return "repeat_fields_not_allowed_for_once";
                break;
            default:
                if (!string.IsNullOrEmpty(task.OneShotAtLocal)) return "one_shot_field_not_allowed_for_repeat";
                if (!TryParseTimeOfDay(task.TimeOfDay, out _)) return "invalid_time_of_day";
                switch (task.Repeat)
                {
                    case ScheduledTaskRepeat.Weekly:
                        // Days run from 1 for Monday to 7 for Sunday, which matches the mapping in
                        // TryComputeNextRun; a null DayOfWeek fails the pattern and counts as
                        // invalid.
                        if (task.DayOfWeek is not int weeklyDay || weeklyDay < 1 || weeklyDay > 7) return "invalid_day_of_week";
                        if (task.DayOfMonth is not null) return "day_of_month_not_allowed_for_weekly";
                        break;
                    case ScheduledTaskRepeat.Monthly:
                        // The cap at 28 ensures the day exists in every month, including February.
                        if (task.DayOfMonth is not int monthlyDay || monthlyDay < 1 || monthlyDay > 28) return "invalid_day_of_month";
                        if (task.DayOfWeek is not null) return "day_of_week_not_allowed_for_monthly";
                        break;
                    default:
                        // Any defined repeat other than Once, Weekly and Monthly lands here and
                        // must leave both day fields null.
                        if (task.DayOfWeek is not null || task.DayOfMonth is not null) return "day_fields_not_allowed_for_daily";
                        break;
                }
                break;
        }
        return null;
    }

    public static bool TryComputeNextRun(
        ScheduledTaskRecord task,
        DateTime nowLocalWallClock,
        TimeZoneInfo zone,
        out long nextRunAtUnixMs,
        out string? errorCode)
    {
        // On failure the outputs stay 0 and null unless an error code is set.
        nextRunAtUnixMs = 0;
        errorCode = null;
        var validation = Validate(task);
        if (validation is not null) { errorCode = validation; return false; }
        var now = DateTime.SpecifyKind(nowLocalWallClock, DateTimeKind.Unspecified);
        switch (task.Repeat)
        {
            case ScheduledTaskRepeat.Once:
                // The result is ignored because Validate has already confirmed the stamp parses.
                TryParseOneShot(task.OneShotAtLocal, out var target);
                // A target equal to now counts as missed, so a one-shot task never fires at its
                // own creation instant.
                if (target <= now) { errorCode = "missed_window"; return false; }
                nextRunAtUnixMs = ToUnixMs(target, zone);
                return true;
            default:
                TryParseTimeOfDay(task.TimeOfDay, out var timeOfDay);
                DateTime candidate;
                switch (task.Repeat)
                {
                    case ScheduledTaskRepeat.Daily:
                        candidate = now.Date + timeOfDay;
                        // Equality also moves the run forward; at now 14:30 with 09:00 the run is
                        // tomorrow 09:00, and at 09:00 exactly it is also tomorrow.
                        if (candidate <= now) candidate = candidate.AddDays(1);
                        break;
                    case ScheduledTaskRepeat.Weekly:
                        // Maps .NET's Sunday=0 numbering to Monday=1..Sunday=7; Sunday gives
                        // (0+6)%7+1 = 7 and Monday gives 1.
                        var todayMondayBased = ((int)now.DayOfWeek + 6) % 7 + 1;
                        // Days ahead to the target weekday; a Monday target on a Wednesday gives
                        // (1-3+7)%7 = 5, and the same weekday gives 0.
                        var distance = (task.DayOfWeek!.Value - todayMondayBased + 7) % 7;
                        candidate = now.Date.AddDays(distance) + timeOfDay;
                        // When the target is today but its time has passed, the run moves to the
                        // same weekday next week.
                        if (candidate <= now) candidate = candidate.AddDays(7);
                        break;
                    case ScheduledTaskRepeat.Monthly:
                        // Validate caps DayOfMonth at 28, so BuildMonthlyCandidate does not return
                        // null here.
                        candidate = BuildMonthlyCandidate(now.Year, now.Month, task.DayOfMonth!.Value, timeOfDay) ?? throw new InvalidOperationException("DayOfMonth 1..28 always exists.");
                        if (candidate <= now)
                        {
                            // Advance by a whole calendar month, not 30 days, so short months cannot skip an occurrence.
                            var nextMonth = now.Date.AddMonths(1);
                            // Only the year and month of nextMonth are used, so clamping such as
                            // January 31 becoming February 28 does not affect the chosen day.
                            candidate = BuildMonthlyCandidate(nextMonth.Year, nextMonth.Month, task.DayOfMonth.Value, timeOfDay) ?? throw new InvalidOperationException("DayOfMonth 1..28 always exists.");
                        }
                        break;
                    default:
                        errorCode = "invalid_repeat"; return false;
                }
                // The wall-clock candidate goes through ToUnixMs, so a time falling in a
                // spring-forward gap fires an hour later that day.
                nextRunAtUnixMs = ToUnixMs(candidate, zone);
                return true;
        }
    }

    // Returns null when the month has fewer days than dayOfMonth.
    private static DateTime? BuildMonthlyCandidate(int year, int month, int dayOfMonth, TimeSpan timeOfDay)
        => dayOfMonth > DateTime.DaysInMonth(year, month) ? null : new DateTime(year, month, dayOfMonth) + timeOfDay;
}
