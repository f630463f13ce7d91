/*
 * Builds the list of upcoming milestones for one futures contract (roll, last trade, first notice,
 * last safe day) and renders each as a one-line summary. Upcoming measures each milestone's
 * distance in business days from the current trading date and keeps only future events inside
 * per-kind windows, sorted by time. Describe turns one event into Chicago-time text with a
 * relative day phrase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WELVORO.Core.Futures;

public static class FuturesContractEvents
{
    public static IReadOnlyList<FuturesUpcomingEvent> Upcoming(
        FuturesRollCalendarEntry contract,
        string? nextContract,
        DateTime utcNow,
        FuturesUpcomingEventWindows? windows = null,
        bool includeRoll = true,
        TimeOnly? lastSafeDayTime = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // Default windows are used when the caller passes none.
        windows ??= new FuturesUpcomingEventWindows(5, 3, 3, 3);
        // Relabels the input as UTC without shifting its clock value, so an Unspecified or Local
        // value is read as UTC.
        var now = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        var today = CmeGlobexSession.GetTradingDate(now);
        var items = new List<FuturesUpcomingEvent>();

        // Common filter for every milestone: it drops events at or before now, treats a negative
        // window as disabled, and drops dates beyond the window. For example, a window of 3 keeps
        // a date 3 business days out but not one 4 days out.
        void Add(string kind, DateOnly date, DateTime at, int limit, string? next = null)
        {
            if (at <= now) return;
            if (limit < 0) return;
            var days = TradingDaysBetween(today, date);
            if (days > limit) return;

            items.Add(new FuturesUpcomingEvent(
                kind,
                contract.Symbol,
                at,
                date,
                days,
                next));
        }

        if (includeRoll)
        {
            Add(FuturesUpcomingEventKinds.Roll,
                contract.RollTradingDate,
                contract.RollTimeUtc,
                windows.RollTradingDays,
                nextContract);
        }

        if (contract.ExpirationDate is { } expiration)
        {
            // Last trade is timed at the end of the expiration date's session, and first notice at
            // the start of its session.
            Add(FuturesUpcomingEventKinds.LastTrade,
                expiration,
                CmeGlobexSession.GetSessionEndUtc(expiration),
                windows.LastTradeTradingDays);
        }

        if (contract.FirstNoticeDate is { } firstNotice)
        {
            Add(FuturesUpcomingEventKinds.FirstNotice,
                firstNotice,
                CmeGlobexSession.GetSessionStartUtc(firstNotice),
                windows.FirstNoticeTradingDays);
        }

        var lastSafeDay = FuturesRollRules.GetLastSafeDay(contract.ExpirationDate, contract.FirstNoticeDate);
        // Added only when a last safe day can be derived and the caller supplied its time of day.
        if (lastSafeDay is { } safeDay && lastSafeDayTime is { } safeTime)
        {
            Add(FuturesUpcomingEventKinds.LastSafeDay,
                safeDay,
                FuturesRollRules.GetSessionTimeUtc(safeDay, safeTime),
                windows.LastSafeDayTradingDays);
        }

        return items.OrderBy(item => item.AtUtc).ToList();
    }

    /// <summary>
    /// Counts business days strictly after from, up to and including to. For example, Friday to the
    /// next Monday gives 1 if Monday is a business day, and a to on or before from gives 0.
    /// </summary>
    public static int TradingDaysBetween(DateOnly from, DateOnly to)
    {
        var count = 0;
        for (var day = from.AddDays(1); day <= to; day = day.AddDays(1))
        {
            if (CmeHolidayCalendar.IsBusinessDay(day)) count++;
        }
        return count;
    }

    public static string Describe(FuturesUpcomingEvent item, string? holding)
    {
        ArgumentNullException.ThrowIfNull(item);
        var chicago = CmeGlobexSession.ToChicago(item.AtUtc);
        var at = chicago.ToString("HH:mm", CultureInfo.InvariantCulture) + " CT";
        // A value of 0 means the event falls on the current trading date.
        string when = item.DaysAway switch
        {
            0 => "today",
            1 => "tomorrow",
            _ => string.Create(CultureInfo.InvariantCulture, $"{item.DaysAway} trading days"),
        };

        // Any other kind, first notice included, falls to the last branch, which shows no time.
        string headline = item.Kind switch
        {
            FuturesUpcomingEventKinds.Roll
                => string.Create(CultureInfo.InvariantCulture, $"{item.Contract} rolls to {item.NextContract ?? "?"} @ {at} — {item.TradingDate:MMM d} ({when})"),
            FuturesUpcomingEventKinds.LastTrade
                => string.Create(CultureInfo.InvariantCulture, $"{item.Contract} last trade {item.TradingDate:MMM d} ({when}) @ {at}"),
            FuturesUpcomingEventKinds.LastSafeDay
                => string.Create(CultureInfo.InvariantCulture, $"{item.Contract} last safe day {item.TradingDate:MMM d} ({when}) @ {at}"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{item.Contract} first notice {item.TradingDate:MMM d} ({when})"),
        };

        return string.IsNullOrWhiteSpace(holding) ? headline : headline + " — " + holding;
    }
}
