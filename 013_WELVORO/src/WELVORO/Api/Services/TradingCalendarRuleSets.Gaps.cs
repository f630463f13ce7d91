using WELVORO.Api.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Engine.Portfolio;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// The rule sets are: the US equity calendar, generated for the exchange and for the Alpaca
/// equities feed; the cTrader session templates stored under the data folder, by
/// <c>CTRADER:&lt;account&gt;:&lt;symbol&gt;</c>; and the trading-hours definitions, the built-in CME
/// ones and those saved under the data folder, by definition id.
/// </summary>
public sealed partial class TradingCalendarRuleSets
{
    public TradingCalendarRuleSets(string appHome, UsEquityTradingCalendarGenerator generator)
    {
        _appHome = appHome;
        _ruleSets =
        [
            new GeneratedRuleSet(TradingCalendarService.DefaultMarket, generator),
            new GeneratedRuleSet(LiveBrokerId.AlpacaEquities, generator),
        ];
        _ruleFiles = new Lazy<(IReadOnlyList<ITradingCalendarRuleSet>, Dictionary<string, MarketDefinition>)>(LoadRuleFiles);
    }

    internal static TradingCalendarSessionDto Session(string kind, string open, string close, int style)
        => new(kind, open, close, style);

    /// <summary>Seconds of a day as "HH:mm"; the end of the day is "24:00".</summary>
    private static string FormatSeconds(int seconds) => $"{seconds / 3600:00}:{seconds % 3600 / 60:00}";

    private IEnumerable<(string Path, string AccountId)> CTraderScheduleFiles()
    {
        var folder = Path.Combine(_appHome, ProviderCatalog.ScheduleFolderName());
        if (!Directory.Exists(folder))
            return [];
        return Directory.EnumerateFiles(folder, "*" + ProviderCatalog.ScheduleFileExtension())
            .Select(path => (path, Path.GetFileNameWithoutExtension(path)));
    }

    /// <summary>Trading-hours definitions saved under the data folder replace built-in ones of the same id.</summary>
    private (IReadOnlyList<ITradingCalendarRuleSet> RuleSets, Dictionary<string, MarketDefinition> Schedules) LoadRuleFiles()
    {
        var schedules = new Dictionary<string, MarketDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in CmeTradingHoursDefinitions.All.Concat(new TradingHoursDefinitionStore(_appHome).List()))
            schedules[definition.Id] = new MarketDefinition(ScheduleRuleSet.FromDefinition(definition));
        return ([], schedules);
    }

    private sealed partial class GeneratedRuleSet(string market, UsEquityTradingCalendarGenerator generator)
    {
        public string Market { get; } = market;
        private string Source => UsEquityTradingCalendarGenerator.Source;
        private string TimeZone => UsEquityTradingCalendarGenerator.TimeZone;
        private string RegularOpenTime => UsEquityTradingCalendarGenerator.RegularOpenTime;
        private string RegularCloseTime => UsEquityTradingCalendarGenerator.RegularCloseTime;
        private string EarlyCloseTime => UsEquityTradingCalendarGenerator.EarlyCloseTime;

        private static bool IsWeekday(DateOnly date) => date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

        private IReadOnlyDictionary<DateOnly, string> HolidaysFor(int year) => generator.HolidaysFor(year);

        private bool IsEarlyClose(DateOnly date) => generator.IsEarlyClose(date);

        public IReadOnlyList<TradingCalendarSessionDto> BuildSessions(DateOnly date, string open, string close, bool isEarlyClose)
            => [Session(TradingCalendarSessionKinds.Regular, open, close, 0)];
    }

    private sealed partial class ScheduleRuleSet
    {
        public string Market => _market;

        /// <summary>
        /// Compiles the session template of <c>CTRADER:&lt;account&gt;:&lt;symbol&gt;</c>; null when the
        /// name has no account and symbol or the account has no template of the symbol.
        /// </summary>
        public static ScheduleRuleSet? Create(string appHome, string normalizedMarket)
        {
            var parts = normalizedMarket[CTraderPrefix.Length..].Split(':', 2);
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
                return null;
            var (accountId, symbol) = (parts[0], parts[1]);
            var path = Path.Combine(appHome, ProviderCatalog.ScheduleFolderName(), accountId + ProviderCatalog.ScheduleFileExtension());
            if (!File.Exists(path))
                return null;
            var schedule = MarketSchedule.Load(path);
            return schedule.Covers(symbol)
                ? new ScheduleRuleSet(normalizedMarket, symbol, accountId, schedule, schedule.GetWeeklyIntervals(symbol))
                : null;
        }

        public static ScheduleRuleSet FromDefinition(TradingHoursDefinition definition)
        {
            var schedule = MarketSchedule.FromDefinition(definition);
            return new ScheduleRuleSet(definition.Id, "default", definition.Id, schedule, schedule.GetWeeklyIntervals("default"));
        }

        /// <summary>
        /// A day trades when its intervals, holidays taken off, are not empty; it opens at its first
        /// interval and closes at its last, and a holiday that only shortens it makes it an early close.
        /// </summary>
        public TradingCalendarAutomatedCalendarFile Generate(DateOnly startDate, DateOnly endDate)
        {
            var sessions = new List<TradingCalendarAutomatedSessionRecord>();
            for (var date = startDate; date <= endDate; date = date.AddDays(1))
            {
                var intervals = IntervalsFor(date);
                if (intervals.Count == 0)
                    continue;
                sessions.Add(new TradingCalendarAutomatedSessionRecord
                {
                    Date = date,
                    OpenTime = FormatSeconds(intervals[0].Start),
                    CloseTime = FormatSeconds(intervals[^1].End),
                    IsEarlyClose = _schedule.GetHolidays(_symbol, date, date).Count > 0,
                });
            }

            return new TradingCalendarAutomatedCalendarFile
            {
                Market = _market,
                Source = _source,
                Timezone = _timeZone,
                CoverageStart = startDate,
                CoverageEnd = endDate,
                GeneratedAtUtc = DateTime.UtcNow,
                Sessions = sessions,
            };
        }

        private static TradingCalendarSessionDto CreateSession(string kind, string open, string close, int style)
            => Session(kind, open, close, style);
    }

    /// <summary>A trading-hours definition's calendar, by its id.</summary>
    private sealed class MarketDefinition(ScheduleRuleSet schedule) : ITradingCalendarRuleSet
    {
        public string Market => schedule.Market;

        public TradingCalendarAutomatedCalendarFile Generate(DateOnly startDate, DateOnly endDate)
            => schedule.Generate(startDate, endDate);

        public IReadOnlyList<TradingCalendarSessionDto> BuildSessions(DateOnly date, string open, string close, bool isEarlyClose)
            => schedule.BuildSessions(date, open, close, isEarlyClose);
    }
}
