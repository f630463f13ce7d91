using System;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// Computes the period starts (expressed as UTC instants of the account's
/// trading-day start) relative to a given <c>nowUtc</c> and
/// <see cref="AccountDayConvention"/>.
/// </summary>
/// <remarks>
/// <para>
/// The calendar-day start in broker-local time is converted to a UTC
/// <see cref="DateTime"/> before it is returned.
/// </para>
/// </remarks>
public static partial class AccountPeriodCalendar
{
    /// <summary>
    /// Compute the day, week, month and next-day starts for <paramref name="convention"/>
    /// relative to <paramref name="nowUtc"/>.
    /// </summary>
    /// <param name="nowUtc">
    /// A <see cref="DateTimeKind.Utc"/> instant. Non-Utc kinds are coerced to Utc
    /// via <see cref="DateTime.SpecifyKind"/> on entry (no conversion).
    /// </param>
    /// <param name="convention">The account's day convention.</param>
    public static AccountPeriodStarts For(DateTime nowUtc, AccountDayConvention convention)
    {
        ArgumentNullException.ThrowIfNull(convention);

        // SpecifyKind relabels the value without shifting it, so a Local or Unspecified input is
        // read as if it were already UTC. ConvertTimeFromUtc also throws on a Local kind.
        var utc = nowUtc.Kind == DateTimeKind.Utc
            ? nowUtc
            : DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);

        var zone = convention.Zone;
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);

        // If we're before the roll-time today, the current trading day began
        // on the previous calendar day from the broker's perspective.
        DateTime effectiveNow =
            localNow.TimeOfDay >= convention.Roll
                ? localNow.Date
                : localNow.Date.AddDays(-1);

        // ── Day ──
        if (convention.WeekdaysOnly)
        {
            while (!IsTradingDay(effectiveNow.DayOfWeek))
                effectiveNow = effectiveNow.AddDays(-1);
        }
        // Dates here are broker-local calendar dates, converted to UTC only at this point.
        DateTime day = DayStartUtc(effectiveNow, convention, zone);

        // ── Next day ──
        DateTime nextDay = effectiveNow.AddDays(1);
        if (convention.WeekdaysOnly)
        {
            while (!IsTradingDay(nextDay.DayOfWeek))
                nextDay = nextDay.AddDays(1);
        }

        // On weekday-only conventions the session is labelled with the
        // calendar date that follows its start.
        DateTime sessionDate = convention.WeekdaysOnly
            ? effectiveNow.AddDays(1)
            : effectiveNow;

        // ── WTD ──
        // Calendar week start, anchored on Monday.
        DateTime week;
        if (convention.WeekdaysOnly)
        {
            // Maps Monday to 0 through Sunday to 6; for example, Wednesday (3) gives (3 + 6) % 7 =
            // 2 days back to Monday.
            int daysFromMonday = ((int)sessionDate.DayOfWeek + 6) % 7;
            DateTime monday = sessionDate.AddDays(-daysFromMonday);
            // Sessions are labelled with the following date, so Monday's session starts at the
            // roll on the preceding Sunday.
            week = monday.AddDays(-1);
        }
        else
        {
            int daysFromWeekStart = ((int)sessionDate.DayOfWeek + 6) % 7;
            week = sessionDate.AddDays(-daysFromWeekStart);
        }

        // ── MTD ──
        DateTime firstOfMonth = new(sessionDate.Year, sessionDate.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        DateTime month;
        if (convention.WeekdaysOnly)
        {
            DateTime firstWeekday = firstOfMonth;
            bool isWeekendDay;
            while (true)
            {
                var dow = firstWeekday.DayOfWeek;
                isWeekendDay = dow == DayOfWeek.Sunday || dow == DayOfWeek.Saturday;
                if (!isWeekendDay)
                    break;
                firstWeekday = firstWeekday.AddDays(1);
            }
            // Same labelling shift: if the 1st is a Saturday, the first weekday is Monday the 3rd
            // and the month starts on Sunday the 2nd.
            month = firstWeekday.AddDays(-1);
        }
        else
        {
            month = firstOfMonth;
        }

        return new AccountPeriodStarts(
            convention,
            utc,
            day,
            DayStartUtc(nextDay, convention, zone),
            DayStartUtc(week, convention, zone),
            DayStartUtc(month, convention, zone));
    }

    /// <summary>
    /// Returns <paramref name="dayStartUtc"/> unchanged unless the convention is
    /// weekdays-only and the instant falls on a local Saturday or Sunday; in that
    /// case returns the UTC start of the last weekday before it.
    /// </summary>
    public static DateTime CloseAtOrBefore(DateTime dayStartUtc, AccountDayConvention convention)
    {
        ArgumentNullException.ThrowIfNull(convention);

        var utc = dayStartUtc.Kind == DateTimeKind.Utc
            ? dayStartUtc
            : DateTime.SpecifyKind(dayStartUtc, DateTimeKind.Utc);

        if (!convention.WeekdaysOnly)
            return utc;

        var zone = convention.Zone;
        var localCur = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);

        var dowCur = localCur.DayOfWeek;
        // A weekday instant is returned exactly as given, not snapped to its day start.
        if (dowCur is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            return utc;

        // Runs at most twice, from Sunday back over Saturday to Friday.
        while (dowCur is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            localCur = localCur.AddDays(-1);
            dowCur = localCur.DayOfWeek;
        }

        // Only the weekend path is snapped to the UTC start of the calendar day it lands on.
        return DayStartUtc(localCur.Date, convention, zone);
    }

    private static bool IsTradingDay(DayOfWeek day) => day is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    /// <summary>The UTC instant at which the trading day labelled with this local date begins.</summary>
    private static DateTime DayStartUtc(DateTime localDate, AccountDayConvention convention, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localDate.Date + convention.Roll, DateTimeKind.Unspecified), zone);

    /// <summary>The period start as the account's calendar day it opens, e.g. "2026-12-14".</summary>
    public static string Label(DateTime startUtc, AccountDayConvention convention) =>
        (startUtc + convention.Offset).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
