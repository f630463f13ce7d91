/*
 * Validates prescreen definitions, starts prescreen runs, builds readable filter labels, compares
 * metric values, gathers candidate instruments and works out the next scheduled run time. Start
 * checks the definition with Validate and refuses a second concurrent run of the same saved
 * definition. It then registers an ActiveRun in the shared states map, marks the stored definition
 * as started, and hands the work to RunAsync on the thread pool, returning the run id at once.
 * Filter ids are built from list positions in both Start and Validate, so the label keys and the
 * sort target only agree while filter order stays the same.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Screener.Models;
using ListWrappers = App.Collections;

namespace WELVORO.Api.Services.Screener.Prescreen;

public sealed partial class ScreenerPrescreenService
{
    public const int MaximumUniverse = 6_000;
    private const int ScanConcurrency = 40;
    /// <summary>
    /// Joined with the zero-based filter index, so the third filter gets the id "pf2".
    /// </summary>
    private const string FilterIdPrefix = "pf";
    private readonly ScreenerManager manager;
    private readonly InstrumentGroupStore groupStore;
    private readonly ScreenerConfigStore configStore;
    private readonly ScreenerPrescreenStore store;
    private readonly MassiveFundamentalsService fundamentals;
    private readonly WelvoroConfiguration configuration;
    private readonly IBrokerCredentialService credentials;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory loggerFactory;
    private readonly Microsoft.Extensions.Logging.ILogger logger;

    public string Start(ScreenerPrescreenDefinition definition, bool scheduled = false)
    {
        // Validation runs before any state is touched, so an invalid definition throws without
        // creating a run.
        var problem = Validate(definition);
        if (problem is not null) throw new ArgumentException(problem);
        // Only definitions with an id are checked for duplicates. Ad-hoc definitions without an id
        // can run side by side without limit.
        if (!string.IsNullOrEmpty(definition.Id) && IsRunning(definition.Id)) throw new InvalidOperationException("Prescreen \"" + definition.Name + "\" is already running.");
        PruneFinished();
        var runId = Guid.NewGuid().ToString("N");
        var entry = new ActiveRun(new ScreenerPrescreenRun
        {
            RunId = runId,
            DefinitionId = string.IsNullOrEmpty(definition.Id) ? null : definition.Id,
            Name = definition.Name,
            Stage = ScreenerPrescreenStages.Queued,
            StartedAtUtc = DateTime.UtcNow,
            Scheduled = scheduled,
            FilterLabels = definition.Filters.Select(static (f, i) => (Id: FilterIdPrefix + i.ToString(CultureInfo.InvariantCulture), Label: DescribeFilter(f))).ToDictionary(static x => x.Id, static x => x.Label, StringComparer.Ordinal)
        });
        // The entry is registered before the background task is started, so lookups by runId work
        // even if RunAsync finishes quickly.
        states[runId] = entry;
        var definitionId = entry.Snapshot.DefinitionId;
        // Only saved definitions update their stored record. DefinitionId was already normalised
        // to null for an empty id.
        if (definitionId is not null) store.Update(definitionId, current => MarkStarted(current, entry));
        // The task is not awaited, so Start returns the run id while the scan continues in the
        // background.
        _ = Task.Run(() => RunAsync(entry, definition));
        return runId;
    }

    /// <summary>
    /// Returns the first problem found as a user-facing message, or null when the definition is
    /// valid. Checks run in this order: sources, filters, configuration, schedule, sort target.
    /// </summary>
    public string? Validate(ScreenerPrescreenDefinition definition)
    {
        if (definition.Sources.Count == 0) return "A prescreen must list at least one stream.";
        var lookback = definition.LookbackBars;
        // Both bounds are inclusive, so 2 and 20,000 are accepted.
        if (lookback < 2 || lookback > 20_000) return "Lookback must be between 2 and 20,000 bars.";
        if (definition.Target.MaxRows <= 0) return "Maximum row count must be at least 1.";
        foreach (var source in definition.Sources)
        {
            var kind = source.Kind;
            if (kind == ScreenerPrescreenSourceKinds.Inline)
            {
                if (string.IsNullOrWhiteSpace(source.Market) || string.IsNullOrWhiteSpace(source.Symbol)) return "An Inline source must include market and symbol.";
            }
            else if (kind == ScreenerPrescreenSourceKinds.Group)
            {
                if (string.IsNullOrWhiteSpace(source.GroupId)) return "A group source must reference an instrument group.";
            }
            else return "Unknown screener source kind \"" + kind + "\".";
        }
        var needsConfig = false;
        for (var index = 0; index < definition.Filters.Count; index++)
        {
            var filter = definition.Filters[index];
            // Messages count filters from 1 while ids count from 0, so "Filter 1" is id "pf0".
            var prefix = $"Filter {index + 1}";
            var metricProblem = ValidateMetric(filter.Metric);
            if (metricProblem is not null) return prefix + ": " + metricProblem;
            if (filter.CompareTo is not null)
            {
                var compareProblem = ValidateMetric(filter.CompareTo);
                if (compareProblem is not null) return prefix + ": " + compareProblem;
            }
            var comparator = filter.Comparator;
            // Crossing comparators need a second metric series. The other comparators accept
            // either a second metric or a constant Value.
            if (comparator is ScreenerComparator.CrossesAbove or ScreenerComparator.CrossesBelow)
            {
                if (filter.CompareTo is null) return prefix + " needs a second metric to cross.";
            }
            else if (filter.CompareTo is null && !filter.Value.HasValue) return prefix + " needs a value.";
            // Fundamentals availability is checked for each filter whose main or compared metric
            // is fundamental.
            if ((filter.Metric.Kind == ScreenerPrescreenMetricKinds.Fundamental || filter.CompareTo?.Kind == ScreenerPrescreenMetricKinds.Fundamental) && !fundamentals.GetAvailability().Available) return prefix + " uses fundamentals, which are not available.";
            if (NeedsConfig(filter)) needsConfig = true;
        }
        // This runs after the loop, so a single filter needing configuration is enough to require
        // ConfigName.
        if (needsConfig && string.IsNullOrWhiteSpace(definition.Target.ConfigName)) return "These filters need a screener configuration.";
        var schedule = definition.Schedule;
        if (schedule is not null)
        {
            var kind = schedule.Kind;
            if (kind != ScreenerPrescreenScheduleKinds.Interval && kind != ScreenerPrescreenScheduleKinds.AfterPostClose) return "Unknown schedule kind.";
            // Only an enabled schedule has its time, days and interval checked. A disabled one
            // only needs a known kind.
            if (schedule.Enabled)
            {
                if (kind == ScreenerPrescreenScheduleKinds.AfterPostClose && !TimeOnly.TryParseExact(schedule.TimeOfDay, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return "Schedule time must use HH:mm.";
                if (kind == ScreenerPrescreenScheduleKinds.AfterPostClose && schedule.Days.Count == 0) return "Schedule must include at least one day.";
                if (kind == ScreenerPrescreenScheduleKinds.Interval && schedule.IntervalMinutes < 5) return "Schedule interval must be at least 5 minutes.";
            }
        }
        var sortBy = definition.Target.SortByFilterId;
        // The sort target must equal one of the generated ids. With two filters, only "pf0" or
        // "pf1" pass.
        if (sortBy is not null && !definition.Filters.Select(static (_, i) => FilterIdPrefix + i.ToString(CultureInfo.InvariantCulture)).Contains(sortBy, StringComparer.Ordinal)) return "Result sort target \"" + sortBy + "\" no longer matches a filter.";
        return null;
    }

    /// <summary>
    /// Column metrics need a column that is not of Ctrader or Fundamental kind. Price needs
    /// nothing. Ratio and Fundamental need a period from 1 to 1,000. The returned text is a
    /// fragment placed after the "Filter n: " prefix.
    /// </summary>
    private static string? ValidateMetric(ScreenerPrescreenMetric metric)
    {
        var kind = metric.Kind;
        if (kind == ScreenerPrescreenMetricKinds.Column)
        {
            if (metric.Column is null) return "references an unknown stream column.";
            var columnKind = metric.Column.Kind;
            return columnKind is ScreenerColumnKind.Ctrader or ScreenerColumnKind.Fundamental ? "this column cannot be used in a prescreen." : null;
        }
        if (kind == ScreenerPrescreenMetricKinds.Price) return null;
        if (kind != ScreenerPrescreenMetricKinds.Ratio && kind != ScreenerPrescreenMetricKinds.Fundamental) return "Unknown metric kind \"" + kind + "\".";
        return metric.Period is < 1 or > 1000 ? "period must be between 1 and 1,000." : null;
    }

    /// <summary>
    /// A filter with no CompareTo and no Value shows 0. The format drops trailing zeros up to ten
    /// decimals, so Price greater than 2.50 reads "Price &gt; 2.5".
    /// </summary>
    internal static string DescribeFilter(ScreenerPrescreenFilter filter) => MetricLabel(filter.Metric) + " " + (filter.Comparator switch
    {
        ScreenerComparator.GreaterThan => ">",
        ScreenerComparator.GreaterOrEqual => ">=",
        ScreenerComparator.LessThan => "<",
        ScreenerComparator.LessOrEqual => "<=",
        ScreenerComparator.Equal => "=",
        ScreenerComparator.NotEqual => "≠",
        ScreenerComparator.CrossesAbove => "crosses above",
        ScreenerComparator.CrossesBelow => "crosses below",
        _ => "?"
    }) + " " + (filter.CompareTo is not null ? MetricLabel(filter.CompareTo) : (filter.Value ?? 0).ToString("0.##########", CultureInfo.InvariantCulture));

    private static string MetricLabel(ScreenerPrescreenMetric metric)
    {
        var kind = metric.Kind;
        if (kind == ScreenerPrescreenMetricKinds.Price) return "Price";
        if (kind == ScreenerPrescreenMetricKinds.Column)
        {
            var title = metric.Column?.Title;
            if (string.IsNullOrEmpty(title)) return "?";
            // Column is non-null here because a non-empty title was just read from it.
            var timeframe = metric.Column!.Timeframe;
            return timeframe is { Length: > 0 } ? title + " (" + timeframe + ")" : title;
        }
        if (kind == ScreenerPrescreenMetricKinds.Ratio) return $"Ratio({metric.Period} {TimeframeLabel(metric.Timeframe)})";
        // Any kind other than Price, Column or Ratio gets the Fundamental label.
        return $"Fundamental({metric.Period} {TimeframeLabel(metric.Timeframe)})";
    }

    /// <summary>
    /// A null on either side gives false. The crossing comparators fall to the default arm and also
    /// give false from this method.
    /// </summary>
    internal static bool Compare(decimal? a, ScreenerComparator comparator, decimal? b) => a.HasValue && b.HasValue && (comparator switch
    {
        ScreenerComparator.GreaterThan => a > b,
        ScreenerComparator.GreaterOrEqual => a >= b,
        ScreenerComparator.LessThan => a < b,
        ScreenerComparator.LessOrEqual => a <= b,
        ScreenerComparator.Equal => a == b,
        ScreenerComparator.NotEqual => a != b,
        _ => false
    });

    /// <summary>
    /// Merges sources in order. Blank entries are dropped, and duplicates are matched
    /// case-insensitively with the first spelling kept. A missing group adds a warning and is
    /// skipped rather than failing the run.
    /// </summary>
    private List<(string Market, string Symbol)> LoadCandidates(ScreenerPrescreenDefinition definition, List<string> warnings)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<(string Market, string Symbol)> result = [];
        foreach (var source in definition.Sources)
        {
            IEnumerable<(string Market, string Symbol)> direct;
            if (source.Kind == ScreenerPrescreenSourceKinds.Inline)
            {
                // Inline market and symbol are trimmed before use; group members are taken as
                // stored.
                direct = new ListWrappers.SingleItemList<(string Market, string Symbol)>((source.Market.Trim(), source.Symbol.Trim()));
            }
            else
            {
                var group = groupStore.Get(source.GroupId);
                if (group is null)
                {
                    warnings.Add("Instrument group \"" + source.GroupId + "\" was not found.");
                    continue;
                }
                direct = group.Members.Select(static m => (m.Market, m.Symbol));
            }
            foreach (var (market, symbol) in direct)
            {
                if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(symbol)) continue;
                // The key joins market and symbol with a colon, so "us:abc" is skipped after
                // "US:ABC" was added.
                if (!keys.Add(market + ":" + symbol)) continue;
                result.Add((market, symbol));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns null when there is no schedule or it is disabled. A definition that has never run is
    /// due immediately at nowUtc.
    /// </summary>
    public static DateTime? NextRunUtc(ScreenerPrescreenDefinition definition, DateTime nowUtc)
    {
        var schedule = definition.Schedule;
        if (schedule is null || !schedule.Enabled) return null;
        if (definition.LastRun is null) return nowUtc;
        // The interval is floored at 5 minutes, so IntervalMinutes of 2 gives 5.
        var interval = TimeSpan.FromMinutes(Math.Max(5, schedule.IntervalMinutes));
        // LastRun is non-null at this point, so the later fallbacks only apply when RequestedUtc
        // is null.
        var lastUtc = definition.LastRun?.RequestedUtc ?? definition.UpdatedAtUtc ?? definition.CreatedAtUtc ?? nowUtc;
        // A last run at 10:00 with 30 minutes gives 10:30 UTC, which may already be in the past
        // relative to nowUtc.
        if (schedule.Kind == ScreenerPrescreenScheduleKinds.Interval) return lastUtc + interval;
        if (!TimeOnly.TryParseExact(schedule.TimeOfDay, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        TimeZoneInfo timezone;
        // An unknown or invalid time zone id falls back to UTC instead of throwing.
        try { timezone = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZone); } catch (Exception error) when (error is TimeZoneNotFoundException or InvalidTimeZoneException) { timezone = TimeZoneInfo.Utc; }
        var lastLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(lastUtc, DateTimeKind.Utc), timezone);
        // Scans nine dates, from the last run's local date through eight days later. That is
        // enough to reach any listed weekday after the last run, even the same weekday a week on.
        for (var day = 0; day <= 8; day++)
        {
            var date = DateOnly.FromDateTime(lastLocal).AddDays(day);
            // Days hold DayOfWeek numbers, with Sunday as 0 and Saturday as 6.
            if (!schedule.Days.Contains((int)date.DayOfWeek)) continue;
            var local = DateTime.SpecifyKind(date.ToDateTime(time), DateTimeKind.Unspecified);
            // A local time inside a spring-forward gap does not exist, so it is moved one hour
            // later, for example 02:30 to 03:30.
            if (timezone.IsInvalidTime(local)) local = local.AddHours(1);
            var utc = TimeZoneInfo.ConvertTimeToUtc(local, timezone);
            // The slot must be strictly later than the last run, so a run at exactly the scheduled
            // time moves on to the next matching day.
            if (utc > lastUtc) return utc;
        }
        // Reached when no scanned date matched, for example when Days is empty or holds only
        // values outside 0 to 6.
        return null;
    }
}
