/*
 * Leaves a request untouched when it has no historical quote execution block. Otherwise it checks
 * the date order and builds a session window that runs from the warmup days plus one extra day
 * before the start to the day after the end. It then chooses a calendar: the block's own, else the
 * index universe's, else one loaded for that window. The calendar must cover the window, and a
 * copy of the request carrying it is returned.
 */
using System;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Engine;

namespace App.Conversion;

/// <summary>
/// Normalises a caller-supplied historical execution block, resolving and
/// checking the session calendar it runs against.
/// </summary>
internal static class BacktestRequestNormalizer2
{
    internal static BacktestRequest NormalizeRequest(BacktestRequest request)
    {
        if (request.HistoricalQuoteExecution is null)
            return request;

        // Date order is checked only when an execution block is present; requests without one
        // return above with no check.
        if (request.EndDate < request.StartDate)
            throw new ArgumentException("End date must be on or after start date.");

        var active = request.HistoricalQuoteExecution;
        DateOnly firstSession;
        DateOnly lastSessionExclusive;
        try
        {
            firstSession = DateOnly.FromDateTime(request.StartDate);
            var lastSession = DateOnly.FromDateTime(request.EndDate);
            // Example: a start on day 10 with WarmupDays 5 gives day 10 − 6 = day 4. A negative
            // warmup is clamped to 0 and still steps back one day.
            firstSession = firstSession.AddDays(-Math.Max(0, request.WarmupDays) - 1);
            // The end bound is exclusive, so the last backtest day itself lies inside the window.
            lastSessionExclusive = lastSession.AddDays(1);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // AddDays past DateOnly's minimum or maximum throws ArgumentOutOfRangeException, which
            // is reported to the caller as an ArgumentException.
            throw new ArgumentException(
                "Historical execution session dates are outside the supported DateOnly range.",
                ex);
        }

        var calendar = active.SessionCalendar
            ?? request.IndexUniverse?.SessionCalendar
            ?? IndexUniverseStore.LoadAlpacaEquitySessionCalendarOrDefault(firstSession, lastSessionExclusive);
        // Coverage is checked against the same window whichever source supplied the calendar.
        new EquitySessionCalendar(calendar).RequireCoverage(firstSession, lastSessionExclusive);

        // The with expressions build new record instances, so the caller's request and execution
        // block keep their original calendar.
        return request with
        {
            HistoricalQuoteExecution = active with { SessionCalendar = calendar }
        };
    }
}
