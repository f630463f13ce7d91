/*
 * Holds the cursor and bookkeeping state for replaying ticks and bars in a backtest, plus
 * comparers that fix a deterministic merge order between them. Tick observations sort by timestamp
 * ticks and then by symbol order. Bar observations sort by CompareBars and then by stream order.
 * SymbolTickState keeps a symbol's tick source, either an async enumerator or cached lists read
 * through an index, along with its current tick, consolidators and counters. The requested bar
 * states walk a prepared bar list by index, and the stream variant only stops on bars of the
 * execution timeframe.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private readonly partial record struct ScheduledTickObservation
    {
    }

    private sealed class ScheduledTickObservationComparer : IComparer<ScheduledTickObservation>
    {
        public static ScheduledTickObservationComparer Instance { get; } = new();

        public int Compare(ScheduledTickObservation left, ScheduledTickObservation right)
        {
            int result = left.TimestampTicks.CompareTo(right.TimestampTicks);
            // Equal timestamps fall back to SymbolOrder, so two symbols ticking at the same
            // instant come out the same way on every run: with equal TimestampTicks, SymbolOrder 0
            // sorts before 1.
            return result != 0 ? result : left.SymbolOrder.CompareTo(right.SymbolOrder);
        }
    }

    private sealed class SymbolTickState
    {
        public required SymbolConfig Config { get; init; }
        public required int SymbolOrder { get; init; }
        public required DateTime RequestedStartDate { get; init; }
        public required DateTime RequestedEndDate { get; init; }
        /// <summary>
        /// These sources are init-only but not required, so any of them stays null unless set when
        /// the state is created.
        /// </summary>
        public IAsyncEnumerator<Tick> Enumerator { get; init; }
        public IReadOnlyList<CachedTickData> CachedTickData { get; init; }
        public IReadOnlyList<Tick> CachedTicks { get; init; }
        public IReadOnlyList<Tick> CachedCallbackTicks { get; init; }
        /// <summary>
        /// Starts at -1, before the first cached entry, so it points at no element until it is
        /// advanced.
        /// </summary>
        public int CachedIndex { get; set; } = -1;
        public CachedTickData? CurrentTickData { get; set; }
        public Tick? CurrentTick { get; set; }
        public MarketSchedule RegularBarSchedule { get; init; }
        public bool CurrentTickInBarSession { get; set; }
        public TickConsolidator BaseConsolidator { get; init; }
        public List<TickConsolidator> CalendarTickConsolidators { get; } = [];
        public List<BarConsolidator> HigherTimeframeConsolidators { get; } = [];
        public List<Bar> CompletedHigherTimeframeBars { get; } = [];
        public DateTime? LastTimestamp { get; set; }
        public bool HasRequestedIntervalObservation { get; set; }
        public long TickCount { get; set; }
        public long BaseBarCount { get; set; }
    }

    private readonly struct ScheduledBarObservation
        : IEquatable<ScheduledBarObservation>
    {
        /// <summary>
        /// The parameter names match the properties, and Deconstruct returns the same two values in
        /// the same order.
        /// </summary>
        public ScheduledBarObservation(Bar Bar, int StreamOrder)
        {
            this.Bar = Bar;
            this.StreamOrder = StreamOrder;
        }

        public Bar Bar { get; init; }
        public int StreamOrder { get; init; }

        /// <summary>
        /// Produces text such as "ScheduledBarObservation { Bar = ..., StreamOrder = 2 }".
        /// PrintMembers always returns true, so the space before the closing brace is always
        /// written.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(ScheduledBarObservation));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(nameof(Bar));
            builder.Append(" = ");
            builder.Append(Bar);
            builder.Append(", ");
            builder.Append(nameof(StreamOrder));
            builder.Append(" = ");
            builder.Append(StreamOrder.ToString());
            return true;
        }

        public static bool operator !=(ScheduledBarObservation left, ScheduledBarObservation right)
            => !(left == right);

        public static bool operator ==(ScheduledBarObservation left, ScheduledBarObservation right)
            => left.Equals(right);

        /// <summary>
        /// Mixes both fields that Equals compares, so equal observations always give equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode()
            => EqualityComparer<Bar>.Default.GetHashCode(Bar) * -1521134295
               + EqualityComparer<int>.Default.GetHashCode(StreamOrder);

        public override bool Equals(object? obj)
            => obj is ScheduledBarObservation observation && Equals(observation);

        public bool Equals(ScheduledBarObservation other)
            => EqualityComparer<Bar>.Default.Equals(Bar, other.Bar)
               && EqualityComparer<int>.Default.Equals(StreamOrder, other.StreamOrder);

        public void Deconstruct(out Bar Bar, out int StreamOrder)
        {
            Bar = this.Bar;
            StreamOrder = this.StreamOrder;
        }
    }

    private sealed class ScheduledBarObservationComparer : IComparer<ScheduledBarObservation>
    {
        public static ScheduledBarObservationComparer Instance { get; } = new();

        public int Compare(ScheduledBarObservation left, ScheduledBarObservation right)
        {
            // Bars that CompareBars ranks equal are ordered by StreamOrder, which keeps the merge
            // of several streams stable.
            int comparison = CompareBars(left.Bar, right.Bar);
            return comparison != 0 ? comparison : left.StreamOrder.CompareTo(right.StreamOrder);
        }
    }

    private sealed class RequestedBarBatchState
    {
        public required IReadOnlyList<Bar> Bars { get; init; }
        public required Symbol ExpectedSymbol { get; init; }
        public required int StreamOrder { get; init; }
        /// <summary>
        /// Defaults to 0, so Current is the first bar as soon as the batch is created.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// There is no bounds check here, so Index must stay below Bars.Count when Current is read.
        /// </summary>
        public Bar Current => Bars[Index];
    }

    private sealed class RequestedBarStreamState
    {
        public required IReadOnlyList<Bar> Bars { get; init; }
        public required Symbol ExpectedSymbol { get; init; }
        public required Timeframe ExecutionTimeframe { get; init; }
        public required int StreamOrder { get; init; }
        public int Index { get; set; }
        public DateTime? PreviousSourceBarEndTime { get; set; }
        public Bar Current => Bars[Index];

        /// <summary>
        /// Index is incremented before the first check, so the current bar is never returned again.
        /// Bars of other timeframes are skipped. With timeframes [M1, H1, M1], an execution
        /// timeframe of M1 and Index 0, it skips the H1 bar at 1 and returns true at 2. On false,
        /// Index equals Bars.Count, so Current must not be read afterwards.
        /// </summary>
        public bool MoveNextExecutionBar()
        {
            Index++;
            while (Index < Bars.Count)
            {
                if (Bars[Index].Timeframe == ExecutionTimeframe)
                {
                    return true;
                }

                Index++;
            }

            return false;
        }
    }

    /// <summary>
    /// Only TotalBars is fixed when the state is created. The other counters start at zero or null
    /// and are updated while the warmup runs.
    /// </summary>
    private sealed class ForeignWarmupBarState
    {
        public required long TotalBars { get; init; }
        public long ProcessedBars { get; set; }
        public long WarmupBars { get; set; }
        public int GapsOver60 { get; set; }
        public DateTime? LastMinuteEndTime { get; set; }
    }

    private sealed partial record CorporateActionTimelineEntry(
        DateTime TimestampUtc,
        CorporateActionTimelineKind Kind,
        HistoricalCorporateAction Action,
        CorporateActionPolicy Policy,
        CorporateActionSourceFingerprint SourceFingerprint);
}
