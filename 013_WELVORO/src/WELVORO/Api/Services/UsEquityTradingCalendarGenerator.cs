/*
 * Builds the regular US equity sessions of a date range from UsEquityCalendarRules. Weekends and
 * full-day closures are skipped, and exceptions that carry a close time mark early closes. Each
 * session opens at New York midnight, in UTC, plus 09:30. The result records the range, source,
 * zone and generation time.
 */
using WELVORO.Api.Models;
using WELVORO.Core.MarketData;

namespace WELVORO.Api.Services;

/// <summary>
/// Generates the US equity calendar from the library's <see cref="UsEquityCalendarRules"/>: weekdays
/// that no closure takes, 09:30-16:00 New York time, 13:00 on early-close days.
/// </summary>
public sealed class UsEquityTradingCalendarGenerator
{
    public const string Source = "us-equity-rules";
    public const string TimeZone = "America/New_York";
    public const string RegularOpenTime = "09:30";
    public const string RegularCloseTime = "16:00";
    public const string EarlyCloseTime = "13:00";

    /// <summary>The full-day closures of a year, by date, with their names.</summary>
    public IReadOnlyDictionary<DateOnly, string> HolidaysFor(int year)
        => UsEquityCalendarRules.GetExceptions(year)
            .Where(entry => entry.Value.Close is null)
            .ToDictionary(entry => entry.Key, entry => entry.Value.Label);

    /// <summary>
    /// True only for a listed exception day that has a close time; full closures have none and so
    /// are not early closes.
    /// </summary>
    public bool IsEarlyClose(DateOnly date)
        => UsEquityCalendarRules.GetExceptions(date.Year).TryGetValue(date, out var entry) && entry.Close is not null;

    public TradingCalendarAutomatedCalendarFile Generate(string market, DateOnly startDate, DateOnly endDate)
    {
        var sessions = new List<TradingCalendarAutomatedSessionRecord>();
        // Both ends are included, and a start after the end gives an empty session list.
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            // The holiday map is rebuilt for each day from that day's own year, so a range
            // crossing New Year uses both years' closures.
            if (!UsEquityCalendarRules.IsWeekday(date) || HolidaysFor(date.Year).ContainsKey(date))
                continue;

            var isEarlyClose = IsEarlyClose(date);
            // If New York midnight on a date is 05:00 UTC, the open is 14:30 UTC. An early close
            // changes only the close time, not the open.
            var openUtc = UsEquityCalendarRules.GetNewYorkMidnightUtc(date.ToDateTime(TimeOnly.MinValue))
                .Add(TimeOnly.Parse(RegularOpenTime).ToTimeSpan());
            sessions.Add(new TradingCalendarAutomatedSessionRecord
            {
                Date = date,
                OpenTime = RegularOpenTime,
                CloseTime = isEarlyClose ? EarlyCloseTime : RegularCloseTime,
                IsEarlyClose = isEarlyClose,
                SessionOpenUtc = new DateTimeOffset(DateTime.SpecifyKind(openUtc, DateTimeKind.Utc)),
            });
        }

        return new TradingCalendarAutomatedCalendarFile
        {
            Market = market,
            Source = Source,
            Timezone = TimeZone,
            CoverageStart = startDate,
            CoverageEnd = endDate,
            GeneratedAtUtc = DateTime.UtcNow,
            Sessions = sessions,
        };
    }
}
