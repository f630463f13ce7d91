/*
 * Holds the per-row state of a screener session: the row's spec and symbol, its indicator engine,
 * quote and cell values, sparkline buffers, and bounded bar lists for each timeframe its columns
 * use. The constructor checks that indicator columns have plugin adapters, then sizes the bar
 * lists and sparkline buffers. For Massive symbols, it adds tick aggregators for the extra
 * timeframes. Retained bars enter through AddRetainedBar or UpsertRetainedBar. Both trim each list
 * to RetainedBarCapacity and drop that timeframe's barSnapshots entry, and the upsert reports
 * where the bar landed. ReleaseColumnTimeframe tears a timeframe down once no remaining column
 * refers to it.
 */
using App.ScreenerRows;
using WELVORO.Core.Models;
using WELVORO.Screener.Indicators;
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    private sealed partial class ScreenerRowState
    {
        private readonly HashSet<string> massiveFormingSparklines = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys are column ids compared ordinally, so ids differing only in case are distinct.
        /// </summary>
        private readonly HashSet<string> massiveSparklineResets = new(StringComparer.Ordinal);
        /// <summary>
        /// Forming-bar aggregators for non-primary timeframes, fed by ApplyTick; the primary
        /// forming bar lives on the quote state instead.
        /// </summary>
        private readonly Dictionary<Timeframe, BarBuilder> additionalMassiveTrades = [];
        /// <summary>
        /// Per-timeframe entries are removed whenever that timeframe's bar list changes or is
        /// released, so no entry outlives the list it was taken from.
        /// </summary>
        private readonly Dictionary<Timeframe, IReadOnlyList<Bar>> barSnapshots = [];
        private bool passed = true;

        public ScreenerRowState(
            ScreenerRowSpec spec,
            Symbol symbol,
            IReadOnlyList<ScreenerColumnSpec> columns,
            int retainedBarCapacity,
            Timeframe effectiveTimeframe,
            ScreenerPluginIndicatorFactory pluginFactory)
        {
            Spec = spec;
            TargetSymbol = symbol;
            RequestedTimeframe = effectiveTimeframe;
            primaryRequestedTimeframe = ScreenerTimeframe.Parse(spec.Timeframe);
            IndicatorEngine = ScreenerIndicatorEngine.Build(columns, spec, pluginFactory);
            foreach (var column in columns)
            {
                var isIndicator = !string.IsNullOrWhiteSpace(column.Timeframe)
                    && column.Kind is ScreenerColumnKind.Indicator or ScreenerColumnKind.Computed;
                // An indicator or computed column with a timeframe must map to a plugin column in
                // the engine built above; otherwise construction throws before any other state is
                // created.
                if (isIndicator && !Engine.IsPluginColumn(column.Id))
                {
                    throw new ArgumentException($"Indicator column '{column.Id}' requires an installed plugin adapter.");
                }
            }

            QuoteState = new ScreenerQuoteState();
            CellValues = new Dictionary<string, ScreenerCellValue>(StringComparer.Ordinal);
            sparklines = new Dictionary<string, ScreenerSparklineBuffer>(StringComparer.Ordinal);
            SparklineTimes = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            sparklineSequences = new Dictionary<string, long>(StringComparer.Ordinal);
            // The Math.Min only limits preallocation; trimming uses RetainedBarCapacity, which may
            // exceed 256.
            RecentBars2 = new List<Bar>(Math.Min(retainedBarCapacity, 256));
            // The primary timeframe's list is the RecentBars list itself, so bars added for the
            // primary timeframe show up in RecentBars.
            BarsByTimeframe = new Dictionary<Timeframe, List<Bar>>
            {
                [PrimaryRequestedTimeframe] = RecentBars
            };
            RequestedTimeframes = new Dictionary<Timeframe, Timeframe>
            {
                [PrimaryRequestedTimeframe] = effectiveTimeframe
            };
            foreach (var column in columns.Where(column => !string.IsNullOrWhiteSpace(column.Timeframe)))
            {
                var timeframe = ScreenerTimeframe.Parse(column.Timeframe);
                // Skips duplicate column timeframes and the primary one, so the primary entry
                // keeps pointing at RecentBars.
                if (TimeframeBars.ContainsKey(timeframe))
                {
                    continue;
                }

                TimeframeBars[timeframe] = new(Math.Min(retainedBarCapacity, 256));
                EffectiveTimeframes[timeframe] = timeframe;
            }
            // Assigned before the sparkline loop, because EnsureMassiveColumnTracking raises it
            // with Math.Max from this value.
            RetainedBarCapacity = retainedBarCapacity;
            WarmingUp = true;
            HasData = false;
            stalenessThreshold = ComputeStalenessThreshold(effectiveTimeframe);
            foreach (var column in columns)
            {
                if (column.Kind != ScreenerColumnKind.Sparkline)
                {
                    continue;
                }
                // For Massive symbols, sparkline columns on a non-primary timeframe also get a bar
                // list and a tick aggregator.
                if (symbol.Market == Market.Massive)
                {
                    EnsureMassiveColumnTracking(column);
                }

                Sparklines[column.Id] = new(GetSparklineHistoryLength(column));
                // Each sparkline column's sequence counter starts at zero alongside its new
                // buffer.
                SparklineSequences[column.Id] = 0;
            }
        }

        public ScreenerRowSpec Spec { get => RowSpec; set => RowSpec = value; }
        public Symbol Symbol => TargetSymbol;
        public Timeframe EffectiveTimeframe => RequestedTimeframe;
        public Timeframe PrimaryRequestedTimeframe => primaryRequestedTimeframe;
        public ScreenerIndicatorEngine Engine => IndicatorEngine;
        public ScreenerQuoteState Quote => QuoteState;
        public Dictionary<string, ScreenerCellValue> Cells => CellValues;
        public Dictionary<string, ScreenerSparklineBuffer> Sparklines => sparklines;
        public Dictionary<string, DateTime> SparklineBuckets => SparklineTimes;
        public Dictionary<string, long> SparklineSequences => sparklineSequences;
        public TimeSpan StalenessThreshold => stalenessThreshold;
        public DateTime? LastReceivedUtc { get => lastReceivedUtc; set => lastReceivedUtc = value; }
        public bool HasData { get => hasData; set => hasData = value; }
        private static TimeSpan ComputeStalenessThreshold(Timeframe timeframe)
        {
            // Bar timeframes get 2.5 candle periods clamped to 15 seconds to 10 minutes: 1 minute
            // gives 150 seconds, and 5 minutes gives 12.5 minutes, clamped to 10.
            if (!timeframe.IsTick && !timeframe.IsSecond)
            {
                var candlePeriod = timeframe.ToTimeSpan();
                var gracePeriod = TimeSpan.FromTicks((long)(candlePeriod.Ticks * 2.5));
                var minimumGrace = TimeSpan.FromSeconds(15);
                var maximumGrace = TimeSpan.FromMinutes(10);
                // A non-positive period would make the grace zero or negative, so it falls back to
                // the minimum.
                if (candlePeriod <= TimeSpan.Zero)
                {
                    return minimumGrace;
                }

                return gracePeriod < minimumGrace ? minimumGrace
                    : gracePeriod > maximumGrace ? maximumGrace
                    : gracePeriod;
            }

            // Tick and second timeframes use a fixed 15 seconds.
            return TimeSpan.FromSeconds(15);
        }

        public List<Bar> RecentBars => RecentBars2;
        public HashSet<string> MassiveFormingSparklines => massiveFormingSparklines;
        public HashSet<string> MassiveSparklineResets => massiveSparklineResets;
        private Dictionary<Timeframe, BarBuilder> AdditionalMassiveTrades => additionalMassiveTrades;
        private Dictionary<Timeframe, List<Bar>> TimeframeBars => BarsByTimeframe;

        /// <summary>
        /// An unknown timeframe yields an empty list rather than null.
        /// </summary>
        public IReadOnlyList<Bar> GetBarsForTimeframe(Timeframe timeframe) =>
            TimeframeBars.TryGetValue(timeframe, out var bars) ? bars : [];

        public Timeframe ResolveColumnTimeframe(ScreenerColumnSpec column)
        {
            var timeframe = ResolveSparklineTimeframe(column, EffectiveTimeframe);
            // A column on the effective timeframe is mapped back to the primary requested key, so
            // its bars share the primary list instead of a duplicate entry.
            return timeframe == EffectiveTimeframe ? PrimaryRequestedTimeframe : timeframe;
        }

        public void EnsureMassiveColumnTracking(ScreenerColumnSpec column)
        {
            // Capacity only grows, so every row keeps enough bars for its longest sparkline
            // history.
            RetainedBarCapacity = Math.Max(RetainedBarCapacity, GetSparklineHistoryLength(column));
            var timeframe = ResolveColumnTimeframe(column);
            if (timeframe == PrimaryRequestedTimeframe)
            {
                return;
            }
            if (!TimeframeBars.ContainsKey(timeframe))
            {
                TimeframeBars[timeframe] = [];
                EffectiveTimeframes[timeframe] = timeframe;
            }
            if (!AdditionalMassiveTrades.ContainsKey(timeframe))
            {
                AdditionalMassiveTrades[timeframe] = new();
                // A new aggregator is seeded from bars already retained for that timeframe.
                SyncAdditionalFormingBar(timeframe);
            }
        }

        public void ReleaseColumnTimeframe(ScreenerColumnSpec column, IReadOnlyList<ScreenerColumnSpec> remainingColumns)
        {
            var timeframe = ResolveColumnTimeframe(column);
            if (timeframe == PrimaryRequestedTimeframe)
            {
                return;
            }
            // The timeframe stays while any remaining column resolves to it, or while any
            // remaining column declares it directly.
            if (remainingColumns.Any(other => ResolveColumnTimeframe(other) == timeframe))
            {
                return;
            }
            if (remainingColumns.Any(other => !string.IsNullOrWhiteSpace(other.Timeframe)
                && ScreenerTimeframe.Parse(other.Timeframe) == timeframe))
            {
                return;
            }
            // Removes the bars, the effective-timeframe mapping, the aggregator and the snapshot
            // for this timeframe together, so they stay in step.
            TimeframeBars.Remove(timeframe);
            EffectiveTimeframes.Remove(timeframe);
            AdditionalMassiveTrades.Remove(timeframe);
            barSnapshots.Remove(timeframe);
        }

        public Bar? GetFormingBar(Timeframe timeframe) => timeframe == PrimaryRequestedTimeframe
            ? Quote.MassiveFormingBar
            : AdditionalMassiveTrades.GetValueOrDefault(timeframe)?.FormingBar;

        public void SyncAdditionalFormingBar(Timeframe timeframe)
        {
            if (!AdditionalMassiveTrades.TryGetValue(timeframe, out var aggregator))
            {
                return;
            }
            // Passes the newest retained bar to ApplyCompletedBar; with no retained bars, the
            // aggregator is left as created.
            var lastTrade = GetBarsForTimeframe(timeframe).LastOrDefault();
            if (lastTrade is not null)
            {
                aggregator.ApplyCompletedBar(lastTrade);
            }
        }

        public bool ApplyTick(Tick tick)
        {
            var changed = false;
            // Only non-primary aggregators see the tick here; the primary forming bar is not
            // touched.
            foreach (var (timeframe, aggregator) in AdditionalMassiveTrades)
            {
                var before = aggregator.FormingBar;
                aggregator.TryApplyTick(tick, GetEffectiveTimeframe2(timeframe));
                // A change is counted when the aggregator's FormingBar reference after the tick
                // differs from the one before.
                changed |= !ReferenceEquals(before, aggregator.FormingBar);
            }
            return changed;
        }

        private Dictionary<Timeframe, Timeframe> EffectiveTimeframes => RequestedTimeframes;
        /// <summary>
        /// Returns a fresh array, so callers can keep it while timeframes are added or released.
        /// </summary>
        public IReadOnlyList<Timeframe> AdditionalRequestedTimeframes => TimeframeBars.Keys.Where(
            timeframe => timeframe != PrimaryRequestedTimeframe).ToArray();
        public int RetainedBarCapacity { get => retainedCapacity; private set => retainedCapacity = value; }
        public bool WarmingUp { get => warmingUp; set => warmingUp = value; }

        public void AddPrimaryBar(Bar bar)
        {
            AddRetainedBar(PrimaryRequestedTimeframe, bar);
        }

        public void AddRetainedBar(Timeframe timeframe, Bar bar)
        {
            if (!TimeframeBars.TryGetValue(timeframe, out var recentBars))
            {
                // A timeframe without a list gets one here, so appending also registers the
                // timeframe.
                recentBars = new(Math.Min(RetainedBarCapacity, 256));
            }
            recentBars.Add(bar);
            barSnapshots.Remove(timeframe);
            // Trims from the front, dropping the oldest bars: with capacity 3 and three bars,
            // adding one gives excess 1 and removes index 0.
            var excess = recentBars.Count - RetainedBarCapacity;
            if (excess > 0)
            {
                recentBars.RemoveRange(0, excess);
            }
            TimeframeBars[timeframe] = recentBars;
            // Records the bar's own timeframe as the effective one for this key.
            EffectiveTimeframes[timeframe] = bar.Timeframe;
        }

        public RetainedBarChange AppendRetainedBar(Timeframe timeframe, Bar bar)
        {
            // Appends without comparing timestamps and always reports Appended.
            AddRetainedBar(timeframe, bar);
            return RetainedBarChange.Appended;
        }

        public RetainedBarChange UpsertRetainedBar(Timeframe timeframe, Bar bar)
        {
            if (!TimeframeBars.TryGetValue(timeframe, out var timeframeBars))
            {
                AddRetainedBar(timeframe, bar);
                return RetainedBarChange.Appended;
            }

            // A bar newer than the last one is simply appended, which skips the search.
            if (timeframeBars.Count == 0 || bar.Timestamp > timeframeBars[^1].Timestamp)
            {
                AddRetainedBar(timeframe, bar);
                return RetainedBarChange.Appended;
            }

            // Binary search for the first bar whose timestamp is not earlier than the new bar's;
            // this assumes the list is sorted ascending by Timestamp.
            var low = 0;
            var high = timeframeBars.Count;
            while (low < high)
            {
                var middle = low + (high - low) / 2;
                if (timeframeBars[middle].Timestamp < bar.Timestamp)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            // An equal timestamp replaces the existing bar in place, so the count is unchanged.
            if (low < timeframeBars.Count && timeframeBars[low].Timestamp == bar.Timestamp)
            {
                timeframeBars[low] = bar;
            }
            else
            {
                // A bar older than everything in a full list would be trimmed at once, so it is
                // ignored with None. With bars 10, 20, 30 and capacity 3, upserting 5 returns
                // None.
                if (low == 0 && timeframeBars.Count >= RetainedBarCapacity)
                {
                    return RetainedBarChange.None;
                }

                timeframeBars.Insert(low, bar);
                if (timeframeBars.Count > RetainedBarCapacity)
                {
                    // Dropping the oldest bar shifts every index down by one, so low is adjusted
                    // to keep pointing at the inserted bar.
                    timeframeBars.RemoveAt(0);
                    low--;
                }
            }

            barSnapshots.Remove(timeframe);
            // The result reports the final position. With bars 10, 20, 30 and capacity 3,
            // upserting 25 gives 20, 25, 30 with low 1, which is Previous.
            if (low == timeframeBars.Count - 1)
            {
                return RetainedBarChange.Latest;
            }
            if (low == timeframeBars.Count - 2)
            {
                return RetainedBarChange.Previous;
            }

            return RetainedBarChange.Older;
        }
    }
}
