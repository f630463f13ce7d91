/*
 * Merges per-symbol bar streams into one timeline ordered by bar completion time, hands each group
 * of bars that share an EndTime to ProcessBarBatch, and finishes with CompleteReplay. Each stream
 * is a cursor in a priority queue. A cursor is dequeued, validated against its expected symbol and
 * UTC timestamps, and re-enqueued with its next bar. Dispatch builds the algorithm's data slice,
 * and the comparers and resolution helpers give fixed orderings and source timeframes.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Optimization;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Checked once per batch; when set, the replay loop exits before the next clock advance, and
    /// CompleteReplay still runs.
    /// </summary>
    private bool _stopRequested;
    private void Dispatch(DateTime timestamp, Dictionary<Symbol, List<Bar>> barsBySymbol)
    {
        // Orders bars by longest timeframe first, then by ordinal symbol, then by timestamp, so
        // the first bar kept for each key is deterministic.
        List<Bar> orderedBars = barsBySymbol
            .SelectMany(bucket => bucket.Value)
            .Where(IsAggregatedBar)
            .OrderByDescending(bar => bar.Timeframe.ToTimeSpan())
            .ThenBy(bar => bar.Symbol.ToString(), StringComparer.Ordinal)
            .ThenBy(bar => bar.Timestamp)
            .ToList();
        if (orderedBars.Count == 0) return;
        Dictionary<(Symbol Symbol, Timeframe Timeframe), Bar> currentBars =
            new(orderedBars.Count);
        // TryAdd keeps only the first bar per (symbol, timeframe): given 1m bars at 09:30 and
        // 09:31 for one symbol, the 09:30 bar is kept.
        foreach (Bar bar in orderedBars)
            currentBars.TryAdd((bar.Symbol, bar.Timeframe), bar);
        _algorithm!.OnData(new DataSlice { Timestamp = timestamp, Bars = currentBars });
    }
    private void ReplayBarStreams(
        IReadOnlyList<(Symbol Symbol, IReadOnlyList<Bar> Bars)> streams,
        BacktestConfig config,
        Dictionary<Symbol, DateTime> lastBarEndBySymbol,
        bool executeOrders,
        CancellationToken ct,
        IReadOnlyDictionary<Symbol, Timeframe> timeframeBySymbol)
    {
        var queue = new PriorityQueue<BarStreamCursor, BarStreamKey>(
            streams.Count,
            BarStreamKeyComparer.Instance);
        long totalBars = 0;
        for (int streamOrder = 0; streamOrder < streams.Count; streamOrder++)
        {
            (Symbol streamSymbol, IReadOnlyList<Bar> streamBars) = streams[streamOrder];
            // An empty stream is rejected rather than skipped, so every queued cursor starts with
            // a valid current bar.
            if (streamBars.Count == 0)
                throw new InvalidDataException($"Bar stream {streamSymbol} contains no bars.");
            // checked turns an overflow of the combined bar count into an OverflowException.
            totalBars = checked(totalBars + streamBars.Count);
            var cursor = new BarStreamCursor
            {
                Bars = streamBars,
                ExpectedSymbol = streamSymbol,
                StreamOrder = streamOrder,
                Index = 0,
            };
            ValidateBar(cursor.Current, cursor.ExpectedSymbol);
            queue.Enqueue(cursor, new BarStreamKey(cursor.Current, cursor.StreamOrder));
        }
        var statistics = new ReplayStatistics { TotalBars = totalBars };
        var batch = new List<Bar>(Math.Max(4, streams.Count * 2));
        while (queue.TryPeek(out _, out BarStreamKey head))
        {
            if (_stopRequested) break;
            // The clock advances to the batch's end time before the cancellation check and before
            // any bar in the batch is processed.
            AdvanceClock(head.Bar.EndTime);
            ct.ThrowIfCancellationRequested();
            DateTime batchEnd = head.Bar.EndTime;
            batch.Clear();
            // Drains every cursor whose head bar ends at batchEnd. A re-enqueued cursor whose next
            // bar has the same EndTime can be dequeued again within this batch.
            while (queue.TryPeek(out _, out head) && head.Bar.EndTime == batchEnd)
            {
                BarStreamCursor cursor = queue.Dequeue();
                Bar previous = cursor.Current;
                batch.Add(previous);
                cursor.Index++;
                // An exhausted cursor is not re-enqueued, so the queue empties once every stream
                // has been consumed.
                if (cursor.Index >= cursor.Bars.Count) continue;
                Bar next = cursor.Current;
                ValidateBar(next, cursor.ExpectedSymbol);
                // Within one stream, a next bar that sorts before the previous one in completion
                // order aborts the replay instead of being reordered.
                if (CompareBarCompletionOrder(previous, next) > 0)
                    throw new InvalidDataException(
                        $"Bar stream {cursor.ExpectedSymbol} is out of completion order: "
                        + $"{previous.Timestamp:O} {previous.Timeframe} precedes {next.Timestamp:O} {next.Timeframe}.");
                queue.Enqueue(cursor, new BarStreamKey(next, cursor.StreamOrder));
            }
            ProcessBarBatch(
                batch,
                config,
                lastBarEndBySymbol,
                executeOrders,
                ct,
                true,
                true,
                timeframeBySymbol,
                statistics,
                false,
                null,
                null,
                false);
        }
        CompleteReplay(statistics);
    }
    /// <summary>
    /// Throws on a symbol mismatch or on a Timestamp or EndTime whose Kind is not UTC.
    /// </summary>
    private static void ValidateBar(Bar bar, Symbol expectedSymbol)
    {
        if (bar.Symbol != expectedSymbol)
            throw new InvalidDataException($"Bar symbol {bar.Symbol} does not match stream {expectedSymbol}.");
        if (bar.Timestamp.Kind != DateTimeKind.Utc || bar.EndTime.Kind != DateTimeKind.Utc)
            throw new InvalidDataException($"Bar stream {expectedSymbol} timestamps must be UTC.");
    }
    /// <summary>Completion <c>EndTime</c> from the publisher — conclusive order; symbole/timeframe only fallback.</summary>
    private static int CompareBarCompletionOrder(Bar left, Bar right)
    {
        // Orders by EndTime, then longer timeframe first, then ordinal symbol text, then start
        // Timestamp. For two bars both ending at 10:00, a 1h bar sorts before a 1m bar, because
        // the operands are swapped in the timeframe comparison.
        int endComparison = left.EndTime.CompareTo(right.EndTime);
        if (endComparison != 0) return endComparison;
        int stallTimeframeComparison = right.Timeframe.ToTimeSpan().CompareTo(left.Timeframe.ToTimeSpan());
        if (stallTimeframeComparison != 0) return stallTimeframeComparison;
        int symbolComparison = StringComparer.Ordinal.Compare(left.Symbol.ToString(), right.Symbol.ToString());
        if (symbolComparison != 0) return symbolComparison;
        return left.Timestamp.CompareTo(right.Timestamp);
    }
    /// <summary>
    /// Groups by ticker, market and asset class, comparing the enums by integer value, then applies
    /// the completion rules of EndTime, longer timeframe first, and Timestamp.
    /// </summary>
    private static int CompareBarSymbolOrder(Bar left, Bar right)
    {
        int tickerComparison = StringComparer.Ordinal.Compare(left.Symbol.Ticker, right.Symbol.Ticker);
        if (tickerComparison != 0) return tickerComparison;
        int stallMarketComparison = ((int)left.Symbol.Market).CompareTo((int)right.Symbol.Market);
        if (stallMarketComparison != 0) return stallMarketComparison;
        int stallAssetClassComparison = ((int)left.Symbol.AssetClass).CompareTo((int)right.Symbol.AssetClass);
        if (stallAssetClassComparison != 0) return stallAssetClassComparison;
        int endComparison = left.EndTime.CompareTo(right.EndTime);
        if (endComparison != 0) return endComparison;
        int stallTimeframeComparison = right.Timeframe.ToTimeSpan().CompareTo(left.Timeframe.ToTimeSpan());
        return stallTimeframeComparison != 0
            ? stallTimeframeComparison
            : left.Timestamp.CompareTo(right.Timestamp);
    }
    private static Timeframe RecordedSourceResolution(SymbolConfig symbol)
        => SourceBarResolution.Recorded(
            symbol.DataResolution,
            symbol.SourceResolution,
            symbol.UseRecordedCoarseBars);
    /// <summary>
    /// A coarse resolved resolution falls back to Timeframe.Minute unless recorded coarse bars are
    /// enabled; otherwise the resolved value is returned unchanged.
    /// </summary>
    private static Timeframe EffectiveSourceResolution(SymbolConfig symbol)
    {
        Timeframe sourceResolution = SourceBarResolution.Resolve(
            symbol.DataResolution,
            symbol.SourceResolution);
        if (!symbol.UseRecordedCoarseBars && SourceBarResolution.IsCoarse(sourceResolution))
            return Timeframe.Minute;
        return sourceResolution;
    }
}
