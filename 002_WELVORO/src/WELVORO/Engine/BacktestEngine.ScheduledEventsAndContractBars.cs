using System.Linq;
using System.Text;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Event-driven backtesting engine. Implements IAlgorithmExecutionContext to serve as ctx for all algorithm methods.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private sealed partial class ScheduledEvent : IEquatable<ScheduledEvent>
    {
        /// <summary>
        /// All five fields that Equals compares are copied, so a clone compares equal to its
        /// source.
        /// </summary>
        private ScheduledEvent(ScheduledEvent original)
        {
            _familyName = original._familyName;
            _executionTime = original._executionTime;
            _autoRollTimeUtc = original._autoRollTimeUtc;
            _lastSafeTimeUtc = original._lastSafeTimeUtc;
            _lastSafeDate = original._lastSafeDate;
        }

        /// <inheritdoc />
        public bool Equals(ScheduledEvent? other) =>
            ReferenceEquals(this, other)
            || other is not null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<string>.Default.Equals(_familyName, other._familyName)
            && EqualityComparer<TimeOnly>.Default.Equals(_executionTime, other._executionTime)
            && EqualityComparer<DateTime>.Default.Equals(_autoRollTimeUtc, other._autoRollTimeUtc)
            && EqualityComparer<DateTime?>.Default.Equals(_lastSafeTimeUtc, other._lastSafeTimeUtc)
            && EqualityComparer<DateOnly?>.Default.Equals(_lastSafeDate, other._lastSafeDate);

        /// <summary>Creates a copy of this schedule.</summary>
        public ScheduledEvent Clone() => new(this);

        /// <summary>Deconstructs this schedule into its components.</summary>
        public void Deconstruct(
            out string FamilyName,
            out TimeOnly ExecutionTime,
            out DateTime AutoRollTimeUtc,
            out DateTime? LastSafeTimeUtc,
            out DateOnly? LastSafeDate)
        {
            FamilyName = this.FamilyName;
            ExecutionTime = this.ExecutionTime;
            AutoRollTimeUtc = this.AutoRollTimeUtc;
            LastSafeTimeUtc = this.LastSafeTimeUtc;
            LastSafeDate = this.LastSafeDate;
        }
    }

    private sealed class ContractBarIndex
    {
        private readonly Bar[] _unique;
        private readonly DateTime[] _timestamps;
        private readonly string _contract;

        public ContractBarIndex(
            string contract,
            IEnumerable<Bar> bars)
        {
            _contract = contract;
            // Duplicate timestamps keep the first bar in input order, because GroupBy keeps source
            // order within a group. The sort then gives strictly ascending, unique timestamps,
            // which the binary searches below rely on.
            _unique = bars
                .GroupBy(bar => bar.Timestamp)
                .Select(group => group.First())
                .OrderBy(bar => bar.Timestamp)
                .ToArray();
            // This array runs parallel to _unique, so an index found here points at the matching
            // bar there.
            _timestamps = _unique
                .Select(bar => bar.Timestamp)
                .ToArray();
        }

        /// <summary>
        /// Gets the contract.
        /// </summary>
        public string Contract =>
            _contract;
        /// <summary>
        /// Gets the number of distinct bars.
        /// </summary>
        public int Count =>
            _unique.Length;

        /// <summary>
        /// Gets the price at the given time: the close of a bar ending there,
        /// else the open of a bar starting there, else the last known close.
        /// </summary>
        public decimal? PriceAt(DateTime timestampUtc)
        {
            int exactIndex = Array.BinarySearch(_timestamps, timestampUtc);
            // This is the bar just before the one starting at the given time, or just before the
            // insertion point when no bar starts there.
            int previousIndex = exactIndex >= 0 ? exactIndex - 1 : ~exactIndex - 1;
            // A bar that ends exactly at the given time wins over the next bar's open. For
            // example, with bars at 09:00 (ending 09:05) and 09:05, asking for 09:05 returns the
            // 09:00 bar's close.
            if (previousIndex >= 0 && _unique[previousIndex].EndTime == timestampUtc)
            {
                return _unique[previousIndex]
                    .Close;
            }

            if (exactIndex >= 0)
            {
                return _unique[exactIndex]
                    .Open;
            }

            // Neither rule matched, so fall back to the latest bar that had already finished by
            // this time.
            return LastCloseAt(timestampUtc);
        }

        /// <summary>
        /// Gets the close of the latest bar that ended at or before the given time.
        /// </summary>
        public decimal? LastCloseAt(DateTime timestampUtc)
        {
            int searchResult = Array.BinarySearch(_timestamps, timestampUtc);
            // This starts at the last bar that began before the given time. A bar starting exactly
            // at it cannot have ended by then, so it is skipped.
            int index = searchResult >= 0 ? searchResult - 1 : ~searchResult - 1;

            // A bar that began earlier but ends after the given time is still forming, so the
            // search keeps walking back. It returns null when the index is empty or no bar has
            // ended yet.
            for (; index >= 0; index--)
            {
                if (_unique[index]
                    .EndTime <= timestampUtc)
                {
                    return _unique[index]
                        .Close;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the bar starting at the given time, merging bars up to the end time
        /// when no bar of the requested timeframe is stored.
        /// </summary>
        public Bar? BarAt(Symbol symbol, DateTime timestampUtc, DateTime endUtc, Timeframe timeframe)
        {
            int exact = Array.BinarySearch(_timestamps, timestampUtc);
            // This is the first bar starting at or after the requested time.
            int start = exact >= 0 ? exact : ~exact;
            // There is no bar inside [timestampUtc, endUtc), either because the time lies past the
            // last bar or because the next bar starts at or after the window end.
            if (start >= _unique.Length || _unique[start].Timestamp >= endUtc)
            {
                return null;
            }

            Bar first = _unique[start];
            // A stored bar of the requested timeframe is returned unmerged, with only the symbol
            // replaced.
            if (first.Timestamp == timestampUtc && first.Timeframe == timeframe)
            {
                return first.WithSymbol(symbol);
            }

            decimal high = first.High;
            decimal low = first.Low;
            decimal close = first.Close;
            long volume = first.Volume;
            // The merge covers only bars starting before endUtc. It keeps the first open, the
            // highest high, the lowest low, the last close and the summed volume. For example,
            // bars (O10 H12 L9 C11 V5) and (O11 H13 L10 C12 V7) merge to O10 H13 L9 C12 V12.
            for (int index = start + 1; index < _unique.Length && _unique[index].Timestamp < endUtc; index++)
            {
                Bar bar = _unique[index];
                if (bar.High > high)
                {
                    high = bar.High;
                }

                if (bar.Low < low)
                {
                    low = bar.Low;
                }

                close = bar.Close;
                volume += bar.Volume;
            }

            // The merged bar is stamped with the requested start and timeframe, even when the
            // first stored bar starts later than the requested time.
            return new Bar(symbol, timestampUtc, first.Open, high, low, close, volume, timeframe, 0L, default(decimal?), default(BarBidAsk?), 1L);
        }
    }

    /// <summary>
    /// Pricing, roll schedule and bookkeeping for one continuous futures contract.
    /// </summary>
    private sealed class FuturesContractState
    {
        /// <summary>
        /// Continuous price map for this contract.
        /// </summary>
        public required ContinuousFuturesPriceMap Map { get; init; }

        /// <summary>
        /// Cost model for this continuous contract.
        /// </summary>
        public required ExecutionSpreadModel SpreadModel { get; init; }

        /// <summary>
        /// Underlying point value for this contract.
        /// </summary>
        public required decimal ContractSize { get; init; }

        /// <summary>
        /// Position accounting mode chosen by the host strategy.
        /// </summary>
        public required PositionAccountingMode AccountingMode { get; init; }

        /// <summary>
        /// Roll schedules for this contract.
        /// </summary>
        public required IReadOnlyList<ScheduledEvent> Schedules { get; init; }

        /// <summary>
        /// Current execution segment.
        /// </summary>
        public int Segment { get; set; } = -1;

        /// <summary>
        /// Current series segment.
        /// </summary>
        public int SeriesSegment { get; set; } = -1;

        /// <summary>
        /// Initial segment.
        /// </summary>
        public int InitialSegment { get; set; } = -1;

        /// <summary>
        /// Time of the last segment switch.
        /// </summary>
        public DateTime? LastSwitchTimeUtc { get; set; }

        /// <summary>
        /// Times at which rolls were executed.
        /// </summary>
        public List<DateTime> ExecutedRollTimes { get; } = new();

        /// <summary>
        /// Rolled quantities by segment.
        /// </summary>
        public Dictionary<int, decimal> RolledQuantities { get; } = new();

        /// <summary>
        /// Segments of trades closed by a roll.
        /// </summary>
        public Dictionary<long, int> RollClosedTradeSegments { get; } = new();

        /// <summary>
        /// Bar indexes by segment.
        /// </summary>
        public Dictionary<int, (ContractBarIndex, ContractBarIndex)> ContractBars { get; } = new();

        /// <summary>
        /// Last pending close price.
        /// </summary>
        public decimal? LastPendingClose { get; set; }

        /// <summary>
        /// Number of synthetic pending bars.
        /// </summary>
        public int SyntheticPendingBars { get; set; }

        /// <summary>
        /// Deferred segment switch.
        /// </summary>
        public (int, DateTime, FuturesRollInfo)? DeferredSwitch { get; set; }

        /// <summary>
        /// Pending roll notifications.
        /// </summary>
        public Queue<FuturesRollInfo> Notifications { get; } = new();

        /// <summary>
        /// Signal bar history.
        /// </summary>
        public List<Bar> SignalHistory { get; } = new();

        /// <summary>
        /// Number of signal bars added since the last prune.
        /// </summary>
        public int SignalAddsSincePrune { get; set; }
    }

    /// <summary>
    /// Mutable cursor for roll-adjustment events, kept separate from contract
    /// pricing data.
    /// </summary>
    private sealed class FuturesRepresentationCursor
    {
        /// <summary>
        /// Roll events that shift representation prices.
        /// </summary>
        public required IReadOnlyList<FuturesRollEvent> Rolls { get; init; }

        /// <summary>
        /// Strategy-selected representation convention.
        /// </summary>
        public required ContinuousContractAdjustment Mode { get; init; }

        /// <summary>
        /// Index of the next roll event to apply.
        /// </summary>
        public int Next { get; set; }

        /// <summary>
        /// Timestamp of the most recent bar whose representation shift has been applied.
        /// </summary>
        public DateTime? LastBarTimestamp { get; set; }
    }

    /// <summary>
    /// Callback fired once a day at a fixed time of day.
    /// </summary>
    private sealed class DailyCallback
    {
        /// <summary>
        /// Name of the callback.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Time of day at which the callback fires.
        /// </summary>
        public required TimeSpan TimeOfDay { get; init; }

        /// <summary>
        /// Action to run.
        /// </summary>
        public required Action Callback { get; init; }

        /// <summary>
        /// Date on which the callback last fired.
        /// </summary>
        public DateTime LastFiredDate { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Recurring timer registered by native code.
    /// </summary>
    private sealed class NativeTimer
    {
        /// <summary>
        /// Native identifier of the timer.
        /// </summary>
        public required int NativeId { get; init; }

        /// <summary>
        /// Interval between firings.
        /// </summary>
        public required TimeSpan Interval { get; set; }

        /// <summary>
        /// Next firing time.
        /// </summary>
        public DateTime NextFireUtc { get; set; }

        /// <summary>
        /// Action to run.
        /// </summary>
        public required Action Callback { get; init; }

        /// <summary>
        /// Whether the timer is running.
        /// </summary>
        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// Deferred native callback payload. Bars and orders must also be re-evaluated
    /// after the contract segment changes.
    /// </summary>
    private readonly partial struct BacktestCallbackEvent : IEquatable<BacktestCallbackEvent>
    {
        /// <summary>
        /// Gets TimestampTicks.
        /// </summary>
        public long TimestampTicks
        {
            get;
            init;
        }

        /// <summary>
        /// Gets SymbolOrder.
        /// </summary>
        public int SymbolOrder
        {
            get;
            init;
        }

        /// <summary>
        /// The parameter names match the property names, so "this." is needed to assign the
        /// properties.
        /// </summary>
        public BacktestCallbackEvent(long TimestampTicks, int SymbolOrder)
        {
            this.TimestampTicks = TimestampTicks;
            this.SymbolOrder = SymbolOrder;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(StringTable.pp());
            builder.Append(StringTable.a());
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(StringTable.pQ());
            builder.Append(TimestampTicks.ToString());
            builder.Append(StringTable.pq());
            builder.Append(SymbolOrder.ToString());
            return true;
        }

        /// <summary>
        /// Executes op_Inequality.
        /// </summary>
        public static bool operator !=(BacktestCallbackEvent left, BacktestCallbackEvent right) =>
            !(left == right);

        /// <summary>
        /// Executes op_Equality.
        /// </summary>
        public static bool operator ==(BacktestCallbackEvent left, BacktestCallbackEvent right) =>
            left.Equals(right);

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Both fields feed the hash, so events that differ only in SymbolOrder at the same
            // timestamp usually land in different buckets.
            return EqualityComparer<long>.Default.GetHashCode(TimestampTicks) * -1521134295
                   + EqualityComparer<int>.Default.GetHashCode(SymbolOrder);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj) =>
            obj is BacktestCallbackEvent other && Equals(other);
    }
}
