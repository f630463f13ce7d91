/*
 * Keeps per-row screener state and turns it into display rows, cell change checks and sparkline
 * points. Incoming bars for a column are merged into the row's per-timeframe history by timestamp.
 * They are then passed to the quote state or the forming-bar sync, and finally folded into that
 * column's sparkline buffer. The sparkline logic compares the rebuilt point list with the buffer's
 * snapshot and the column's last recorded bucket timestamp. From that it chooses between replacing
 * the last point, appending one, or a full reset that bumps the column's sequence number.
 */
using WELVORO.Core.Models;
using WELVORO.Screener.Indicators;
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    private sealed partial class ScreenerRowState
    {
        private ScreenerRowSpec? RowSpec;
        private readonly Symbol TargetSymbol;
        private readonly Timeframe RequestedTimeframe;
        private readonly Timeframe primaryRequestedTimeframe;
        private readonly ScreenerIndicatorEngine IndicatorEngine;
        private readonly ScreenerQuoteState QuoteState;
        /// <summary>
        /// The readonly collections fix only the references; their contents still change as data
        /// arrives.
        /// </summary>
        private readonly Dictionary<string, ScreenerCellValue> CellValues;
        private readonly Dictionary<string, ScreenerSparklineBuffer> sparklines;
        private readonly Dictionary<string, DateTime> SparklineTimes;
        private readonly Dictionary<string, long> sparklineSequences;
        private readonly TimeSpan stalenessThreshold;
        private DateTime? lastReceivedUtc;
        private bool hasData;
        private readonly List<Bar> RecentBars2;
        private readonly Dictionary<Timeframe, List<Bar>> BarsByTimeframe;
        private readonly Dictionary<Timeframe, Timeframe> RequestedTimeframes;
        private int retainedCapacity;
        private bool warmingUp;
        private IScreenerRowValues RowValues;
        private IScreenerRowValues PreviousRowValues;
        private DateTime LastUpdate;
    }

    private static ScreenerFlashDirection GetFlashDirection(ScreenerCellValue? previous, ScreenerCellValue current, bool valuesChanged)
    {
        // Without a reported change there is no flash, whatever the raw values are.
        if (!valuesChanged)
            return ScreenerFlashDirection.None;
        var previousRaw = previous?.Raw;
        var currentRaw = current.Raw;
        // Only a numeric move gives a direction; equal values, or a missing raw value on either
        // side, give None.
        if (previousRaw is not null && currentRaw is not null)
            return currentRaw.Value > previousRaw.Value ? ScreenerFlashDirection.Up :
                currentRaw.Value < previousRaw.Value ? ScreenerFlashDirection.Down :
                ScreenerFlashDirection.None;
        return ScreenerFlashDirection.None;
    }

    /// <summary>
    /// A null previous cell counts as changed, so a first cell is always reported; text and colours
    /// compare ordinally, so a difference in case alone counts as a change.
    /// </summary>
    private static bool HasCellChanged(ScreenerCellValue? previous, ScreenerCellValue current) =>
        previous is null ||
        !string.Equals(previous.Text, current.Text, StringComparison.Ordinal) ||
        !string.Equals(previous.TextColor, current.TextColor, StringComparison.Ordinal) ||
        previous.Raw != current.Raw ||
        previous.SparklinePoint != current.SparklinePoint ||
        previous.SparklineSequence != current.SparklineSequence ||
        !string.Equals(previous.FormatColor, current.FormatColor, StringComparison.Ordinal);

    /// <summary>
    /// Stale is worked out from IsRowStale each time a row is built, not read from the state.
    /// </summary>
    private ScreenerRowRuntime CreateDataRow(ScreenerRowState state) => new()
    {
        RowId = state.Spec.RowId,
        Symbol = state.Spec.Symbol,
        Market = state.Spec.Market,
        Timeframe = state.Spec.Timeframe,
        Kind = ScreenerRowKind.Data,
        GroupId = state.Spec.GroupId,
        WarmingUp = state.WarmingUp,
        Stale = IsRowStale(state),
        Passed = state.Passed,
        LinkColorId = state.Spec.LinkColorId
    };

    /// <summary>
    /// Text rows have no symbol, market or timeframe, so empty strings fill those and the text
    /// becomes the title.
    /// </summary>
    private static ScreenerRowRuntime CreateTextRow(ScreenerTextRowSpec spec) => new()
    {
        RowId = spec.Id,
        Symbol = string.Empty,
        Market = string.Empty,
        Timeframe = string.Empty,
        Kind = ScreenerRowKind.Text,
        GroupId = spec.GroupId,
        Title = spec.Text
    };

    private void ApplyColumnBars(ScreenerRowState state, ScreenerColumnSpec column, IReadOnlyList<Bar> bars)
    {
        var timeframe = state.ResolveColumnTimeframe(column);
        // Existing timestamps are gathered first so that a bar already stored is skipped, and a
        // timestamp repeated within bars is upserted only once, with its first occurrence.
        var knownTimestamps = state.GetBarsForTimeframe(timeframe).Select(bar => bar.Timestamp).ToHashSet();
        foreach (var bar in bars)
        {
            if (knownTimestamps.Add(bar.Timestamp))
                state.UpsertBar(timeframe, bar);
        }

        // Primary-timeframe bars refresh the quote's history, and only when recent bars exist;
        // other timeframes instead resync their forming bar.
        if (timeframe == state.PrimaryRequestedTimeframe)
        {
            if (state.RecentBars.Count > 0)
                state.Quote.ApplyBarHistory(state.RecentBars);
        }
        else
        {
            state.SyncAdditionalFormingBar(timeframe);
        }

        // historyChanged is passed as true because new bars may have shifted the sparkline window.
        UpdateSparkline(state, column, true);
    }

    /// <summary>
    /// Returns true only when exactly one point was appended; replacing the last point returns
    /// false, and so does a full reset, which also adds the column to MassiveSparklineResets and
    /// increments its sequence.
    /// </summary>
    private bool UpdateSparkline(ScreenerRowState state, ScreenerColumnSpec column, bool historyChanged)
    {
        var update = new SparklineUpdate { State = state, Column = column };
        var id = column.Id;
        var buffer = state.Sparklines[id];
        var timeframe = state.ResolveColumnTimeframe(column);
        var forming = state.GetFormingBar(timeframe);
        var hasBucket = state.SparklineBuckets.TryGetValue(id, out var lastBucket);
        var wasForming = state.MassiveFormingSparklines.Contains(id);

        if (!historyChanged)
        {
            // Fast path for a tick with no new history: with no forming bar now and none tracked
            // before, nothing changes.
            if (!wasForming && forming is null)
                return false;
            if (forming is not null)
            {
                var value = ExtractBarValue(state, column, forming);
                if (value.HasValue)
                {
                    // The forming bar is still in the last recorded bucket, so its latest value
                    // overwrites the final point.
                    if (hasBucket && forming.Timestamp == lastBucket)
                    {
                        buffer.ReplaceLast(value.Value);
                        return false;
                    }
                    // A forming bar in a new bucket, when none was tracked, is appended as one
                    // point; other cases, such as a missing value, fall through to the full
                    // rebuild.
                    if (!wasForming)
                    {
                        buffer.Add(value.Value);
                        state.SparklineBuckets[id] = forming.Timestamp;
                        state.MassiveFormingSparklines.Add(id);
                        return true;
                    }
                }
            }
        }

        var bars = state.GetBarsForTimeframe(timeframe);
        // A forming bar takes one slot: with capacity 5 and a forming bar, the last 4 closed bars
        // plus the forming bar give 5 values; without one, the last 5 closed bars.
        var source = bars.TakeLast(buffer.Capacity - (forming is not null ? 1 : 0));
        if (forming is not null)
            source = source.Append(forming);
        var values = source.Select(update.SelectSparklineValue).ToArray();

        // The newest timestamp plotted becomes the column's bucket; with no bars and no forming
        // bar, the bucket is removed.
        DateTime? latest = forming is not null ? forming.Timestamp : bars.LastOrDefault()?.Timestamp;
        if (forming is null)
            state.MassiveFormingSparklines.Remove(id);
        else
            state.MassiveFormingSparklines.Add(id);
        if (latest.HasValue)
            state.SparklineBuckets[id] = latest.Value;
        else
            state.SparklineBuckets.Remove(id);

        var snapshot = buffer.Snapshot();
        // If the bucket is unchanged and every point but the last still matches, only the last
        // point is refreshed.
        if ((!hasBucket && !latest.HasValue) || (hasBucket && latest == lastBucket))
        {
            if (snapshot.Count == values.Length &&
                snapshot.Take(Math.Max(0, snapshot.Count - 1)).SequenceEqual(values.SkipLast(1)))
            {
                if (values.Length != 0)
                    buffer.ReplaceLast(values[^1]);
                return false;
            }
        }

        // For a later bucket, the earlier values must equal the snapshot's newest capacity-1
        // points. For example, with capacity 5, snapshot [a,b,c,d,e] and values [b,c,d,e,f],
        // [b,c,d,e] matches, so only f is added.
        if (values.Length != 0 && (!hasBucket || latest > lastBucket) &&
            snapshot.TakeLast(buffer.Capacity - 1).SequenceEqual(values.SkipLast(1)))
        {
            buffer.Add(values[^1]);
            return true;
        }

        // Anything else refills the buffer from scratch and records that the sparkline was
        // replaced rather than extended.
        buffer.Clear();
        foreach (var point in values)
            buffer.Add(point);
        state.MassiveSparklineResets.Add(id);
        state.SparklineSequences[id]++;
        return false;
    }

    private readonly record struct AdvanceOutcome(bool Appended);

    /// <summary>The row and sparkline column whose bar values a refill reads.</summary>
    private sealed class SparklineUpdate
    {
        public ScreenerRowState State = null!;
        public ScreenerColumnSpec Column = null!;

        /// <summary>
        /// A bar with no extractable value is plotted as 0.
        /// </summary>
        public double SelectSparklineValue(Bar bar) => ExtractBarValue(State, Column, bar).GetValueOrDefault();
    }
}
