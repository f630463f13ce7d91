/*
 * Wraps one exchange calendar file as a trading calendar rule set. The constructor validates the
 * file and indexes its hours periods, closed days and special days, and the instance then answers
 * holiday-name and session queries per date. Holiday lookup checks the coverage range first, then
 * closed days, then special days. Sessions are split around a break only when the day's schedule
 * has one and matches the requested open and close.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace App.TradingCalendars;

internal sealed partial class ExchangeCalendar : ITradingCalendarRuleSet
{
    private readonly TradingCalendarExchangeFile file;
    /// <summary>
    /// Sorted ascending by StartDate in the constructor; each period's array keeps the file's null
    /// entries as null.
    /// </summary>
    private readonly (DateOnly StartDate, DaySchedule?[] Hours)[] hours;
    private readonly Dictionary<DateOnly, string> closedDays;
    private readonly Dictionary<DateOnly, (DaySchedule Hours, string Holiday)> specialDays;
    private readonly string market;
    private readonly string regularHours;

    public ExchangeCalendar(TradingCalendarExchangeFile file)
    {
        if (string.IsNullOrWhiteSpace(file.Market) || string.IsNullOrWhiteSpace(file.TimeZone))
            throw new InvalidDataException("Exchange calendar does not define a market or a time zone.");

        if (file.Hours.Count == 0)
            throw new InvalidDataException(file.Market + ": Exchange calendar does not define any hours periods.");

        if (file.CoverageEnd < file.CoverageStart)
            throw new InvalidDataException(file.Market + ": Exchange calendar coverage end is before coverage start.");

        this.file = file;
        this.market = file.Market.Trim().ToUpperInvariant();
        this.hours = file.Hours
            .OrderBy(x => x.StartDate)
            .Select(x => (x.StartDate, x.Hours.Select(h => h == null ? (DaySchedule?)null : ToSchedule(h)).ToArray()))
            .ToArray();
        this.closedDays = file.Closed
            .GroupBy(x => x.Date)
            .ToDictionary(x => x.Key, x => x.Last().Holiday);
        this.specialDays = file.Special
            .GroupBy(x => x.Date)
            .ToDictionary(x => x.Key, x => (ToSchedule(x.Last().Hours), x.Last().Holiday));
        // Most frequent "Open-Close" text among the latest period's non-null schedules. For
        // example, five "09:30-16:00" and one "09:30-13:00" give "09:30-16:00". On a tie, the
        // group seen first wins because the sort is stable; with no schedules the result is empty.
        this.regularHours = this.hours[^1].Hours.Where(x => x.HasValue).GroupBy(x => x!.Value.Open + "-" + x!.Value.Close).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault() ?? string.Empty;
    }

    public string? GetHolidayName(DateOnly date)
    {
        if (date < this.file.CoverageStart || date > this.file.CoverageEnd)
        {
            // Outside coverage, a date without a regular schedule has no holiday name; otherwise
            // the name is a message giving the exceeded boundary.
            if (!this.GetRegularSchedule(date).HasValue)
                return null;

            return date > this.file.CoverageEnd
                ? "Date is after exchange calendar coverage ends: " + this.file.CoverageEnd.ToString("yyyy-MM-dd")
                : "Date is before exchange calendar coverage starts: " + this.file.CoverageStart.ToString("yyyy-MM-dd");
        }

        if (this.closedDays.TryGetValue(date, out var holiday))
            return holiday ?? "Closed";

        if (this.specialDays.TryGetValue(date, out var special))
            return special.Holiday;

        return null;
    }

    public IReadOnlyList<TradingCalendarSessionDto> BuildSessions(DateOnly date, string open, string close, bool isEarlyClose)
    {
        // With HH:mm text, ordinal order equals time order, so "22:00" against "06:00" gives -1.
        // Only the first session receives this style.
        var style = string.CompareOrdinal(open, close) > 0 ? -1 : 0;

        DaySchedule? schedule = this.GetSchedule(date);
        if (schedule.HasValue)
        {
            var entry = schedule.Value;
            var breakStart = entry.BreakStart;
            var breakEnd = entry.BreakEnd;
            // Mismatched open or close times fall through to one unbroken regular session.
            if (breakStart != null && breakEnd != null && entry.Open == open && entry.Close == close)
            {
                return
                [
                    TradingCalendarRuleSets.Session("regular", open, breakStart, style),
                    TradingCalendarRuleSets.Session("break", breakStart, breakEnd, 0),
                    TradingCalendarRuleSets.Session("regular", breakEnd, close, 0),
                ];
            }
        }

        return [TradingCalendarRuleSets.Session("regular", open, close, style)];
    }

    private static DaySchedule ToSchedule(TradingCalendarExchangeHoursSet hours)
    {
        return Validate(new DaySchedule(hours.Open, hours.Close, hours.BreakStart, hours.BreakEnd));
    }

    private static DaySchedule Validate(DaySchedule value)
    {
        var values = new[] { value.Open, value.Close, value.BreakStart, value.BreakEnd };
        for (var i = 0; i < values.Length; i++)
        {
            var e = values[i];
            if (e == null)
                continue;

            // Strict format: "9:30" or "24:00" is rejected.
            if (!TimeOnly.TryParseExact(e, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw new InvalidDataException("Exchange calendar contains an invalid time value: " + e + ".");
        }

        // Exactly one break bound being null fails.
        if (value.BreakStart == null != (value.BreakEnd == null))
            throw new InvalidDataException("Exchange calendar hours break start and break end must both be defined or both be null.");

        return value;
    }

    private readonly record struct DaySchedule(string Open, string Close, string? BreakStart, string? BreakEnd);
}
