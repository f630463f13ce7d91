/*
 * Resolves a market name to a trading-calendar rule set and turns weekly session templates and
 * holiday rules into dated sessions. Find tries the fixed rule sets first, then compiles a
 * ScheduleRuleSet for names carrying the cTrader prefix, then falls back to schedules loaded
 * lazily from rule files. Compiled schedule rule sets are cached per market and rebuilt only when
 * the newest schedule file changes. A ScheduleRuleSet splits week-relative intervals into per-day
 * lists once, and later carves holiday closures out of a copy of each day's list.
 */
using System.Collections.Concurrent;
using System.Linq;
using WELVORO.Engine;
using WELVORO.CTrader;
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Engine.Portfolio;
using WELVORO.InteractiveBrokers;
using WELVORO.Platform.Contracts;
using WELVORO.Api.Models;
using ListWrappers = App.Collections;

namespace WELVORO.Api.Services;

public sealed partial class TradingCalendarRuleSets
{
    public const string CTraderPrefix = "CTRADER:";

    private readonly string _appHome;
    private readonly ITradingCalendarRuleSet[] _ruleSets;
    /// <summary>
    /// Loaded on first access to Schedules, so rule files are not read until a non-prefixed market
    /// misses the fixed list.
    /// </summary>
    private readonly Lazy<(IReadOnlyList<ITradingCalendarRuleSet> RuleSets, Dictionary<string, MarketDefinition> Schedules)> _ruleFiles;
    /// <summary>
    /// Keyed case-insensitively, matching the lookup in Find, so "ctrader:x" and "CTRADER:X" share
    /// one entry; Version is the schedule-file timestamp that the entry was compiled against.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Version, ITradingCalendarRuleSet RuleSet)> _compiledCache = new(StringComparer.OrdinalIgnoreCase);

    public ITradingCalendarRuleSet? Find(string normalizedMarket)
    {
        var ruleSet = _ruleSets.FirstOrDefault(candidate => string.Equals(candidate.Market, normalizedMarket, StringComparison.OrdinalIgnoreCase));
        if (ruleSet is not null)
        {
            return ruleSet;
        }

        // Matching of the prefix ignores case, so mixed-case market names still reach the compiled
        // path.
        if (normalizedMarket.StartsWith(CTraderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The cache version is the latest LastWriteTimeUtc among the schedule files, or
            // DateTime.MinValue when there are none; touching any one file invalidates every
            // cached cTrader entry.
            var version = CTraderScheduleFiles().Select(file => new FileInfo(file.Path).LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            if (_compiledCache.TryGetValue(normalizedMarket, out var cached) && cached.Version == version)
            {
                return cached.RuleSet;
            }

            var compiled = ScheduleRuleSet.Create(_appHome, normalizedMarket);
            // Concurrent callers may both compile; the last write wins, and either result is valid
            // for that version.
            _compiledCache[normalizedMarket] = (version, compiled);
            return compiled;
        }
        else
        {
            if (_ruleFiles.Value.Schedules.TryGetValue(normalizedMarket, out var schedule))
            {
                return schedule;
            }
        }

        return null;
    }

    private sealed partial class GeneratedRuleSet : ITradingCalendarRuleSet
    {
        /// <summary>
        /// Walks every date from startDate to endDate inclusive, skipping weekends and holidays; if
        /// startDate is after endDate the loop never runs and Sessions is empty.
        /// </summary>
        public TradingCalendarAutomatedCalendarFile Generate(DateOnly startDate, DateOnly endDate)
        {
            var sessions = new List<TradingCalendarAutomatedSessionRecord>();
            for (var date = startDate; date <= endDate; date = date.AddDays(1))
            {
                if (!IsWeekday(date) || HolidaysFor(date.Year).ContainsKey(date))
                {
                    continue;
                }

                var isEarlyClose = IsEarlyClose(date);
                sessions.Add(new TradingCalendarAutomatedSessionRecord
                {
                    Date = date,
                    OpenTime = RegularOpenTime,
                    CloseTime = isEarlyClose ? EarlyCloseTime : RegularCloseTime,
                    IsEarlyClose = isEarlyClose
                });
            }

            return new TradingCalendarAutomatedCalendarFile
            {
                Market = Market,
                Source = Source,
                Timezone = TimeZone,
                CoverageStart = startDate,
                CoverageEnd = endDate,
                GeneratedAtUtc = DateTime.UtcNow,
                Sessions = sessions
            };
        }
    }

    private sealed partial class ScheduleRuleSet : ITradingCalendarRuleSet
    {
        private const int SecondsPerDay = 86400;

        private readonly MarketSchedule _schedule;
        /// <summary>
        /// Seven lists indexed like DayOfWeek, Sunday = 0, each holding open intervals as seconds
        /// from that day's midnight.
        /// </summary>
        private readonly List<(int Start, int End)>[] _weeklyIntervals = Enumerable.Range(0, 7).Select(_ => new List<(int, int)>()).ToArray();
        private readonly string _symbol;
        private readonly string _market;
        private readonly string _source;
        private readonly string _timeZone;
        private readonly string _latestClose;

        private ScheduleRuleSet(string market, string symbol, string accountId, MarketSchedule schedule, IReadOnlyList<(int Start, int End)> intervals)
        {
            _market = market;
            _symbol = symbol;
            _schedule = schedule;
            _source = $"mydata://instruments/{symbol}/session-template/{accountId}";
            _timeZone = schedule.GetTimeZoneId(symbol) ?? "UTC";

            // Each input interval is in seconds from Sunday midnight and may span days; it is
            // clipped to each 86400-second day. Example: (80000, 100000) gives day 0 (80000,
            // 86400) and day 1 (0, 13600).
            foreach (var (start, end) in intervals)
            {
                for (var day = 0; day < 7; day++)
                {
                    var dayStart = day * SecondsPerDay;
                    var clippedStart = Math.Max(start, dayStart);
                    var clippedEnd = Math.Min(end, dayStart + SecondsPerDay);
                    if (clippedEnd > clippedStart)
                    {
                        _weeklyIntervals[day].Add((clippedStart - dayStart, clippedEnd - dayStart));
                    }
                }
            }

            foreach (var dayIntervals in _weeklyIntervals)
            {
                // Tuple sort orders by Start, then End, giving each day its intervals in time
                // order.
                dayIntervals.Sort();
            }

            // Latest End over all days that have intervals, or 86400 when the template is empty.
            _latestClose = FormatSeconds(_weeklyIntervals.Where(day => day.Count > 0).Select(day => day.Max(x => x.End)).DefaultIfEmpty(SecondsPerDay).Max());
        }

        public IReadOnlyList<TradingCalendarSessionDto> BuildSessions(DateOnly date, string open, string close, bool isEarlyClose)
        {
            var intervals = IntervalsFor(date);
            // No template intervals for the date, or a full-day holiday, yields one Regular
            // session built from the caller's open and close strings.
            if (intervals.Count == 0)
            {
                return new ListWrappers.SingleItemList<TradingCalendarSessionDto>(CreateSession(TradingCalendarSessionKinds.Regular, open, close, 0));
            }

            var sessions = new List<TradingCalendarSessionDto>();
            for (var index = 0; index < intervals.Count; index++)
            {
                // A Break is emitted only for a real gap; for example, (34200, 43200) then (46800,
                // 57600) gives Regular, Break 43200–46800, Regular.
                if (index > 0 && intervals[index].Start > intervals[index - 1].End)
                {
                    sessions.Add(CreateSession(TradingCalendarSessionKinds.Break, FormatSeconds(intervals[index - 1].End), FormatSeconds(intervals[index].Start), 0));
                }

                sessions.Add(CreateSession(TradingCalendarSessionKinds.Regular, FormatSeconds(intervals[index].Start), FormatSeconds(intervals[index].End), 0));
            }

            return sessions;
        }

        private List<(int Start, int End)> IntervalsFor(DateOnly date)
        {
            // Copies the day's list so that holiday subtraction never alters the shared weekly
            // template.
            var intervals = new List<(int Start, int End)>(_weeklyIntervals[(int)date.DayOfWeek]);
            foreach (var holiday in _schedule.GetHolidays(_symbol, date, date))
            {
                // A missing bound means the closure runs from midnight or to the end of the day.
                var start = holiday.ClosedFromSecond ?? 0;
                var end = holiday.ClosedToSecond ?? SecondsPerDay;
                if (holiday.FullDay)
                {
                    return new List<(int Start, int End)>();
                }

                // Each holiday can split intervals; closing (43200, 50400) on (0, 86400) leaves
                // (0, 43200) and (50400, 86400).
                intervals = intervals.SelectMany(interval => Subtract(interval, start, end)).ToList();
            }

            var merged = new List<(int Start, int End)>();
            foreach (var interval in intervals.OrderBy(x => x.Start))
            {
                // Overlapping or touching intervals (End >= next Start) merge, so BuildSessions
                // never sees a zero-length gap.
                if (merged.Count > 0 && merged[^1].End >= interval.Start)
                {
                    merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, interval.End));
                }
                else
                {
                    merged.Add(interval);
                }
            }

            return merged;
        }

        private static IEnumerable<(int Start, int End)> Subtract((int Start, int End) range, int closedFrom, int closedTo)
        {
            // No overlap leaves the range untouched; a closure covering the whole range yields
            // nothing.
            if (closedTo <= range.Start || closedFrom >= range.End)
            {
                yield return range;
                yield break;
            }

            if (closedFrom > range.Start)
            {
                yield return (range.Start, closedFrom);
            }

            if (closedTo < range.End)
            {
                yield return (closedTo, range.End);
            }
        }
    }
}
