/*
 * Nested helpers for replaying recorded market data in a backtest. ExecutionQuoteStream pulls
 * quotes for one symbol from an async enumerator. It throws on any quote that breaks the recorded
 * window, sign or ordering rules, and skips quotes before a minimum observation point.
 * MarketDepthReplayRunner merges several synchronous depth-snapshot enumerators into one stream
 * ordered by timestamp, with each stream's order value breaking ties. Each S holds one depth
 * stream's enumerator and delivery counters, which the runner updates as it dequeues snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private sealed partial class p
    {
        public IHistoricalExecutionQuoteSource Source => agy;

        public HistoricalExecutionQuote PriorQuote
        {
            get => agz;
            set => agz = value;
        }

        public List<(DateTime Start, DateTime End)> PrimedWindows => aha;

        /// <summary>
        /// Disposes the enumerator held in ahb and clears the field, so a second call finds null
        /// and does nothing.
        /// </summary>
        public async ValueTask ReleaseEnumeratorAsync()
        {
            if (ahb is not null)
            {
                await ahb.Enumerator.DisposeAsync();
                ahb = null;
            }
        }
    }

    private sealed class ExecutionQuoteStream
    {
        public ExecutionQuoteStream(
            Symbol symbol,
            int order,
            IHistoricalExecutionQuoteSource source,
            IAsyncEnumerator<HistoricalExecutionQuote> enumerator)
        {
            this.symbol = symbol;
            this.source = source;
            this.enumerator = enumerator;
            this.order = order;
        }

        public IHistoricalExecutionQuoteSource Source => source;
        public DateTime WindowStart { get; set; }
        public DateTime MinimumObservation { get; set; }
        public long? MinimumObservationNanoseconds { get; set; }
        public bool ExecuteWindow { get; set; }
        public IAsyncEnumerator<HistoricalExecutionQuote> Enumerator => enumerator;
        /// <summary>
        /// Before the first accepted quote reframed is null, so this falls back to the raw
        /// enumerator value.
        /// </summary>
        public HistoricalExecutionQuote Current => reframed ?? Enumerator.Current;
        public int Order => order;

        /// <summary>
        /// Advances to the next quote that is at or after both minimum observation settings, and
        /// returns false once the enumerator ends. Window bounds are half-open: a quote stamped
        /// exactly at executionWindowEnd is rejected, while one at executionWindowStart is kept.
        /// </summary>
        public async ValueTask<bool> MoveNextAsync(DateTime executionWindowStart, DateTime executionWindowEnd)
        {
            while (await Enumerator.MoveNextAsync())
            {
                var current = Enumerator.Current;
                // Any violation throws rather than skipping, so one bad record aborts the replay.
                // The nanosecond check passes on the first quote, because a comparison against the
                // still-null last value is false.
                if (current.Symbol != symbol ||
                    current.TimestampUtc < executionWindowStart ||
                    current.TimestampUtc >= executionWindowEnd ||
                    current.Bid < decimal.Zero ||
                    current.Ask < decimal.Zero ||
                    current.BidSize < 0 ||
                    current.AskSize < 0 ||
                    current.SourceTimestampNanoseconds < lastSourceTimestampNanoseconds)
                    throw new InvalidDataException(
                        $"Historical source for {symbol} produced an observation outside its recorded execution window or out of order.");
                // State is updated before the minimum-observation filter, so quotes that are later
                // skipped still count toward ordinals and the ordering checks.
                lastSourceTimestampNanoseconds = current.SourceTimestampNanoseconds;
                reframed = BacktestEngine.A(current, ordinal++, executionWindowStart, executionWindowEnd);
                // Within one source identity, ordinals must keep the same basis and rise strictly.
                // For example, a record ordinal of 5 after 5 throws. A change of identity starts a
                // fresh check.
                if (lastSourceRecord is { } last &&
                    last.SourceIdentity == reframed.SourceIdentity &&
                    (last.OrdinalBasis != reframed.SourceOrdinalBasis ||
                     reframed.SourceRecordOrdinal <= last.RecordOrdinal))
                    throw new InvalidDataException(
                        "Historical source produced a nonincreasing recorded source ordinal within its source stream.");
                lastSourceRecord = (reframed.SourceIdentity, reframed.SourceOrdinalBasis, reframed.SourceRecordOrdinal.Value);
                // Quotes are filtered first by UTC time and then, when it is set, by source
                // nanoseconds.
                if (current.TimestampUtc < MinimumObservation)
                    continue;
                if (MinimumObservationNanoseconds is null ||
                    current.SourceTimestampNanoseconds >= MinimumObservationNanoseconds)
                    return true;
            }
            return false;
        }

        private readonly Symbol symbol;
        private readonly IHistoricalExecutionQuoteSource source;
        private readonly IAsyncEnumerator<HistoricalExecutionQuote> enumerator;
        private HistoricalExecutionQuote reframed;
        private readonly int order;
        private long? lastSourceTimestampNanoseconds;
        /// <summary>
        /// Increments once per quote passed to BacktestEngine.A, including quotes that are later
        /// skipped.
        /// </summary>
        private long ordinal;
        private (string SourceIdentity, string OrdinalBasis, long RecordOrdinal)? lastSourceRecord;
    }

    private sealed class q : Exception
    {
        public q()
        {
        }
    }

    private sealed class R : InvalidOperationException
    {
        public R(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    private sealed class MarketDepthReplayRunner : IDisposable
    {
        public IReadOnlyList<S> Streams => streams;

        public void Add(
            Symbol symbol,
            string instrumentId,
            string sourceLabel,
            int order,
            IEnumerator<DepthSnapshot> enumerator,
            IReadOnlyList<string> warnings)
        {
            var stream = new S(symbol, instrumentId, sourceLabel, order, enumerator, warnings);
            streams.Add(stream);
            // long.MinValue lets the first snapshot of any stream pass the reversal check in
            // Enqueue.
            Enqueue(stream, long.MinValue);
        }

        public bool TryPeekTimestampTicks(out long ticks)
        {
            if (schedule.TryPeek(out _, out var priority))
            {
                ticks = priority.Ticks;
                return true;
            }

            ticks = 0;
            return false;
        }

        /// <summary>
        /// The schedule must be non-empty, which TryPeekTimestampTicks reports. The snapshot is
        /// read before Enqueue moves the enumerator, because MoveNext replaces Current.
        /// </summary>
        public (Symbol Symbol, DepthSnapshot Snapshot) Dequeue()
        {
            schedule.TryDequeue(out var stream, out var priority);
            var snapshot = stream.Enumerator.Current;
            stream.Delivered++;
            // Zero means "not yet set", so FirstTicks keeps the time of the first delivered
            // snapshot.
            if (stream.FirstTicks == 0)
                stream.FirstTicks = priority.Ticks;
            stream.LastTicks = priority.Ticks;
            Enqueue(stream, priority.Ticks);
            return (stream.Symbol, snapshot);
        }

        public void Dispose()
        {
            // Disposes every enumerator and empties both collections, leaving the runner with
            // nothing to deliver.
            foreach (var stream in streams)
                stream.Enumerator.Dispose();
            streams.Clear();
            schedule.Clear();
        }

        /// <summary>
        /// The (Ticks, Order) priority compares ticks first, so two snapshots with the same time
        /// are delivered lowest order first.
        /// </summary>
        private readonly PriorityQueue<S, (long Ticks, int Order)> schedule = new();
        private readonly List<S> streams = [];

        /// <summary>
        /// An exhausted enumerator is not re-queued, so its stream drops out of the merge while the
        /// others continue.
        /// </summary>
        private void Enqueue(S stream, long lastTicks)
        {
            if (!stream.Enumerator.MoveNext())
                return;

            // Converts Unix milliseconds to DateTime ticks. For example, 1500 ms becomes
            // UnixEpoch.Ticks plus 15,000,000 ticks.
            var ticks = DateTimeOffset.UnixEpoch.Ticks + (stream.Enumerator.Current.TimestampUnixMilliseconds * TimeSpan.TicksPerMillisecond);
            // Equal timestamps are allowed; only a strict decrease from the previously delivered
            // time throws.
            if (ticks < lastTicks)
                throw new InvalidDataException(
                    $"Source {stream.SourceLabel} for {stream.Symbol} reversed its recorded timestamp.");
            schedule.Enqueue(stream, (ticks, stream.Order));
        }
    }

    private sealed partial class S
    {
        public S(
            Symbol symbol,
            string instrumentId,
            string sourceLabel,
            int order,
            IEnumerator<DepthSnapshot> enumerator,
            IReadOnlyList<string> warnings)
        {
            Symbol = symbol;
            InstrumentId = instrumentId;
            SourceLabel = sourceLabel;
            Order = order;
            Enumerator = enumerator;
            Warnings = warnings;
        }

        public Symbol Symbol { get; }
        public string InstrumentId { get; }
        public string SourceLabel { get; }
        public int Order { get; }
        public IEnumerator<DepthSnapshot> Enumerator { get; }
        public IReadOnlyList<string> Warnings { get; }
        public long Delivered { get; set; }
        public long FirstTicks { get; set; }

        private long lastTicks;
    }
}
