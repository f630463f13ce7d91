/*
 * Works out which time ranges of bar data for a futures symbol are missing and must be loaded.
 * ResolveMissingRanges clamps the requested window to now and, for daily bars, moves its start
 * back to the start of that trading date's session. It fills a CoverageState with the stored
 * coverage span and the symbol's session calendar. It then either reports the whole window as one
 * missing-file gap or scans the bar file for timestamp gaps, passing each gap to the state's
 * HandleGap and returning the state's Ranges. BuildSessionRanges compares a stored span with the
 * window and yields at most a head range and a tail range.
 */
using System.Collections.Concurrent;
using WELVORO.Api.Services;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace Backtesting;

internal static partial class SessionCoverage
{
    internal const int MaxConcurrency = 4;
    internal static readonly TimeSpan LoadTimeout;
    internal static readonly TimeSpan GapThreshold;
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates;

    internal static IReadOnlyList<(DateTime From, DateTime To)> ResolveMissingRanges(
        string dataPath,
        string category,
        string symbol,
        Timeframe timeframe,
        DateTime from,
        DateTime to,
        DateTime now)
    {
        CoverageState state = new();
        state.Timeframe = timeframe;
        state.Now = now;
        // Clamping the end to now means future time never counts as missing; an empty or inverted
        // window then yields no ranges.
        if (to > state.Now)
        {
            to = state.Now;
        }

        if (to <= from)
        {
            return Array.Empty<(DateTime From, DateTime To)>();
        }

        if (state.Timeframe == Timeframe.Daily)
        {
            // Moving the start to its session's start makes the scan check the whole first daily
            // bar.
            from = CmeGlobexSession.GetSessionStartUtc(CmeGlobexSession.GetTradingDate(from));
        }

        state.Stored = StoredSpan(MarketDataCoverage.Read(dataPath, CoverageKey(category, symbol, state.Timeframe, Localization.Messages.WY()), state.Now));
        state.Calendar = FuturesChartSessionCalendars.ForSymbol(symbol, DateOnly.FromDateTime(state.Now));
        state.Ranges = [];

        // One tick before the exclusive end keeps the instant `to` itself out of the scanned span.
        DateTime boundary = to.AddTicks(-1);
        if (!File.Exists(dataPath))
        {
            // With no bar file, the entire window is handed to HandleGap as a single MissingFile
            // gap.
            state.HandleGap(new BinaryBarReader.TimestampGap(from, boundary, BinaryBarReader.TimestampGapKind.MissingFile));
            return state.Ranges;
        }

        // A one-tick threshold passes every gap longer than a tick to HandleGap, which decides
        // what becomes a range.
        BinaryBarReader.FindTimestampGapLongerThan(
            dataPath,
            from,
            boundary,
            TimeSpan.FromTicks(1),
            state.HandleGap);

        return state.Ranges;
    }

    /// <summary>
    /// With no stored span, the whole clamped window is returned if any counted trading day falls
    /// in it. Otherwise a head range runs from the window start to the stored start, and a tail
    /// range runs from after the stored end to the window end.
    /// </summary>
    internal static IReadOnlyList<(DateTime From, DateTime To)> BuildSessionRanges(
        (DateTime From, DateTime To)? stored,
        Timeframe timeframe,
        DateTime from,
        DateTime to,
        DateTime now)
    {
        SessionFilter filter = new();
        filter.Now = now;
        filter.WindowStart = from;
        filter.WindowEnd = to;
        List<(DateTime From, DateTime To)> sessions = [];
        if (filter.WindowEnd > filter.Now)
        {
            filter.WindowEnd = filter.Now;
        }

        if (filter.WindowEnd <= filter.WindowStart)
        {
            return sessions;
        }

        filter.IsDaily = timeframe == Timeframe.Daily;
        DateOnly firstDate = CmeGlobexSession.GetTradingDate(filter.WindowStart);
        // Subtracting a tick keeps a window that ends exactly on a boundary from counting the next
        // trading date.
        DateOnly lastDate = CmeGlobexSession.GetTradingDate(filter.WindowEnd.AddTicks(-1));

        if (!stored.HasValue)
        {
            if (AnyTradingDay(firstDate, lastDate, filter.IsWithinWindow))
            {
                sessions.Add((filter.WindowStart, filter.WindowEnd));
            }

            return sessions;
        }

        (DateTime storedStart, DateTime storedEnd) = stored.GetValueOrDefault();
        DateOnly storedStartDate = CmeGlobexSession.GetTradingDate(storedStart);
        DateOnly storedEndDate = CmeGlobexSession.GetTradingDate(storedEnd);

        // The head is missing if any counted trading day precedes the stored start's date. For
        // intraday bars only, a shortfall on that same date also counts when it exceeds
        // GapThreshold.
        bool missingHead = AnyTradingDay(firstDate, storedStartDate.AddDays(-1), filter.IsWithinWindow);
        if (!missingHead &&
            !filter.IsDaily &&
            storedStart > filter.WindowStart &&
            filter.IsWithinWindow(storedStartDate) &&
            CmeHolidayCalendar.Find(CmeProductGroup.EquityIndex, storedStartDate) is null)
        {
            DateTime sessionStart = CmeGlobexSession.GetSessionStartUtc(storedStartDate);
            // The shortfall is measured from the later of the window start and the session start.
            // For example, if the window opens before the session and stored data begins 30
            // minutes after the session opens, the shortfall is 30 minutes.
            missingHead = storedStart - (filter.WindowStart > sessionStart ? filter.WindowStart : sessionStart) > GapThreshold;
        }

        if (missingHead && storedStart > filter.WindowStart)
        {
            // The head range ends at the stored start, capped at the window end.
            sessions.Add((filter.WindowStart, storedStart < filter.WindowEnd ? storedStart : filter.WindowEnd));
        }

        bool missingTail = AnyTradingDay(storedEndDate.AddDays(1), lastDate, filter.IsWithinWindow);
        if (!missingTail &&
            !filter.IsDaily &&
            storedEnd < filter.WindowEnd &&
            CmeHolidayCalendar.Find(CmeProductGroup.EquityIndex, storedEndDate) is null &&
            filter.IsWithinWindow(storedEndDate))
        {
            DateTime sessionEnd = CmeGlobexSession.GetSessionEndUtc(storedEndDate);
            DateTime tailEnd = filter.WindowEnd < sessionEnd ? filter.WindowEnd : sessionEnd;
            // The minute after storedEnd is the first uncovered point, so the gap runs from there
            // to the earlier of the window end and the session end.
            missingTail = tailEnd - storedEnd.AddMinutes(1) > GapThreshold;
        }

        if (missingTail && storedEnd < filter.WindowEnd)
        {
            // Daily tails start at the end of the last stored date's session. The start is clamped
            // into the window, and the range is dropped if nothing remains.
            DateTime tailStart = filter.IsDaily
                ? CmeGlobexSession.GetSessionEndUtc(storedEndDate)
                : storedEnd.AddMinutes(1);
            if (tailStart < filter.WindowStart)
            {
                tailStart = filter.WindowStart;
            }

            if (tailStart < filter.WindowEnd)
            {
                sessions.Add((tailStart, filter.WindowEnd));
            }
        }

        return sessions;
    }

    private sealed partial class CoverageState
    {
        public Timeframe Timeframe;
        public DateTime Now;
        public (DateTime From, DateTime To)? Stored;
        public WeeklyTradingScheduleChartSessionCalendar Calendar;
        public List<(DateTime From, DateTime To)> Ranges;
    }

    private sealed class SessionFilter
    {
        public bool IsDaily;
        public DateTime Now;
        public DateTime WindowStart;
        public DateTime WindowEnd;

        /// <summary>
        /// Daily mode counts business days whose session has already ended by Now. Intraday mode
        /// counts weekdays on which Globex is not closed. Both also require the session to overlap
        /// the window.
        /// </summary>
        internal bool IsWithinWindow(DateOnly date)
        {
            if (IsDaily)
            {
                return CmeHolidayCalendar.IsBusinessDay(date) &&
                    CmeGlobexSession.GetSessionEndUtc(date) <= Now &&
                    CmeGlobexSession.GetSessionEndUtc(date) > WindowStart &&
                    CmeGlobexSession.GetSessionStartUtc(date) < WindowEnd;
            }

            bool weekend = date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
            return !weekend &&
                !CmeHolidayCalendar.IsGlobexClosed(date) &&
                CmeGlobexSession.GetSessionEndUtc(date) > WindowStart &&
                CmeGlobexSession.GetSessionStartUtc(date) < WindowEnd;
        }
    }
}
