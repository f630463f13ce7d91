/*
 * Works out which parts of a requested history window still lack stored data and cuts them into
 * trading-session windows. BuildCoverageResult asks SessionCoverage for missing ranges, falling
 * back to the whole window when the store cannot be read. When an evidence account is given, it
 * keeps only the parts backed by that account's evidence. BuildSessions then splits each range
 * into Globex session windows, and the gaps are returned with the completeness status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Api.Services;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using Backtesting;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class DataCoverageHandler : DataDownloader
{
    private readonly DataCoverageService coverageService;

    internal static DataRequest BuildCoverageResult(HistoryRequest row, CoverageRequest request, string? evidenceAccount)
    {
        string root = row.Path;
        string ticker = row.Symbol.Ticker;
        // Turns the inclusive ToUtc into an exclusive bound, so a ToUtc of 23:59:59.9999999
        // becomes midnight of the next day.
        DateTime endExclusive = request.ToUtc.AddTicks(1);
        string? warning = null;
        IReadOnlyList<(DateTime StartUtc, DateTime EndUtc)> ranges;
        try { ranges = SessionCoverage.ResolveMissingRanges(root, row.FeedId, ticker, row.Resolution, request.FromUtc, endExclusive, request.NowUtc); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // This message replaces the computed status in the returned request.
            warning = error.Message;
            // On a read failure, the whole window counts as missing; an empty or inverted window
            // yields no range.
            ranges = request.FromUtc >= endExclusive ? [] : [(request.FromUtc, endExclusive)];
        }

        if (evidenceAccount != null && ranges.Count > 0)
        {
            var evidence = SessionCoverage.LoadEvidenceRanges(row.FeedId, ticker, row.Resolution, evidenceAccount);
            // Each missing range becomes its overlaps with the evidence, which may be none, so
            // ranges can vanish here.
            ranges = ranges.SelectMany(range => SessionCoverage.IntersectEvidence(root, request, range, evidence)).ToList();
        }

        List<DataItem> gaps = [];
        foreach ((DateTime gapFrom, DateTime gapTo) in ranges)
        {
            IReadOnlyList<DailySession> sessions = BuildSessions(gapFrom, gapTo, row.Resolution);
            // BuildSessions returns at least one window for any non-empty range, so only empty
            // ranges are skipped here.
            if (sessions.Count > 0) gaps.Add(new DataItem(sessions, false));
        }
        (bool complete, DateOnly? firstTradingDate, DateOnly? latestTradingDate, long totalCandles, string status) = Status(root, request, dateForUtc => CmeGlobexSession.GetTradingDate(dateForUtc));
        return new DataRequest(row.Path, complete, gaps, firstTradingDate, latestTradingDate, totalCandles, warning ?? status);
    }

    internal static IReadOnlyList<DailySession> BuildSessions(DateTime fromUtc, DateTime endExclusive, Timeframe resolution)
    {
        List<DailySession> windows = [];
        // An empty or inverted range gives no windows and skips the fallback at the end.
        if (endExclusive <= fromUtc) return windows;
        bool daily = resolution == Timeframe.Daily;

        DateOnly firstTradingDate = CmeGlobexSession.GetTradingDate(fromUtc);
        // The last tick is used because a range ending exactly at a session boundary must not pull
        // in the following trading date.
        DateOnly lastTradingDate = CmeGlobexSession.GetTradingDate(endExclusive.AddTicks(-1));
        for (DateOnly tradingDate = firstTradingDate; tradingDate <= lastTradingDate; tradingDate = tradingDate.AddDays(1))
        {
            bool open;
            // Daily bars follow business days, while intraday data skips weekends and days Globex
            // is closed.
            if (daily) open = CmeHolidayCalendar.IsBusinessDay(tradingDate);
            else
            {
                DayOfWeek day = tradingDate.DayOfWeek;
                bool weekend = day == DayOfWeek.Sunday || day == DayOfWeek.Saturday;
                open = !weekend && !CmeHolidayCalendar.IsGlobexClosed(tradingDate);
            }
            if (!open) continue;

            DateTime sessionStart = CmeGlobexSession.GetSessionStartUtc(tradingDate);
            DateTime sessionEnd = CmeGlobexSession.GetSessionEndUtc(tradingDate);
            // Sessions are clipped to the range, so partial first and last sessions keep only
            // their missing part.
            if (sessionStart < fromUtc) sessionStart = fromUtc;
            if (sessionEnd > endExclusive) sessionEnd = endExclusive;
            if (sessionEnd > sessionStart) windows.Add(new DailySession(tradingDate, sessionStart, sessionEnd));
        }
        // A range that touches no open session is kept whole under its first trading date, so the
        // gap is never dropped.
        if (windows.Count == 0) windows.Add(new DailySession(firstTradingDate, fromUtc, endExclusive));
        return windows;
    }
}
