/*
 * Opens historical quote streams for the symbols in awr.OrderedSymbols and feeds the ones that
 * load into axc. It works out each symbol's start time, filters symbols, and in the path where awy
 * is false can upgrade a stream that is already open. Pending symbols are then loaded in
 * concurrent batches, either by reusing a matching prefetched stream from awq.zu or by creating a
 * new one. Each new stream is registered in awz, axa, axb and awq.zx and counted in awq.zr. The
 * saved versions let repeated calls return at once while nothing has changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine
{
    private sealed partial class Bg
    {
        private async Task OpenQuoteWindowsAsync(bool force, DateTime minimumStart, long? minimumObservationNanoseconds)
        {
            // Unless forced or awv is set, the method does nothing while both versions still equal
            // the values saved when it last completed.
            if (!force && !awv && aww == awq.wj.OrderStateVersion && awx == awr.Version)
                return;

            var pending = new List<(SymbolConfig Symbol, DateTime Start)>();
            var symbols = awr.OrderedSymbols;
            for (var index = 0; index < symbols.Length; index++)
            {
                var symbol = symbols[index];
                // With awy set, symbols already in awz are skipped, and the rest go on only if
                // RequiresHistoricalQuoteWindow passes. The cursor's next bar is passed to it only
                // when its timestamp equals aws.
                if (awy)
                {
                    if (awz.Contains(symbol.Symbol))
                        continue;
                    var nextCursor = awr.Cursors[symbol.Symbol];
                    var nextBar = nextCursor.ago < nextCursor.Bars.Count ? nextCursor.Bars[nextCursor.ago] : null;
                    if (!awq.wj.RequiresHistoricalQuoteWindow(symbol.Symbol, nextBar is not null && nextBar.Timestamp == aws ? nextBar : null, B))
                        continue;
                }

                // The start is the latest of AddedAtUtc, aws, StartDate and minimumStart. For
                // example, aws 09:30, added 09:45, StartDate 09:00 and minimumStart 09:40 give
                // 09:45; a start at or after a is skipped.
                var start = symbol.AddedAtUtc is { } addedAt && addedAt > aws ? addedAt : aws;
                if (awq.xp.StartDate > start)
                    start = awq.xp.StartDate;
                if (minimumStart > start)
                    start = minimumStart;
                if (start >= a)
                    continue;

                // In awy mode the symbol is queued here, so the awq.A check and the upgrade branch
                // below are bypassed.
                if (awy)
                {
                    pending.Add((symbol, start));
                    continue;
                }

                var provenanceSource = awq.zu.TryGetValue(symbol.Symbol, out var known) ? known.Source : awt;
                if (!awq.A(symbol.Symbol, start, provenanceSource.ProvenanceIdentity))
                    continue;

                var cursor = awr.Cursors[symbol.Symbol];
                var bar = cursor.ago < cursor.Bars.Count ? cursor.Bars[cursor.ago] : null;
                var currentBar = bar is not null && bar.Timestamp == aws ? bar : null;
                var executeWindow = awq.HistoricalEventQuotesEnabled ||
                    awq.wj.RequiresHistoricalQuoteWindow(symbol.Symbol, currentBar, awq.xp.HistoricalQuoteExecution.Mode == StringTable.cA());
                // An open stream can only be upgraded from continuity-only to executing, never
                // downgraded, and the upgrade moves one count between the two totals.
                if (awz.Contains(symbol.Symbol))
                {
                    if (executeWindow && !axa[symbol.Symbol].ExecuteWindow)
                    {
                        axa[symbol.Symbol].ExecuteWindow = true;
                        awq.zr = awq.zr with
                        {
                            RequestedSymbolMinutes = awq.zr.RequestedSymbolMinutes + 1L,
                            ContinuityOnlySymbolMinutes = awq.zr.ContinuityOnlySymbolMinutes - 1L
                        };
                    }
                    continue;
                }

                pending.Add((symbol, start));
            }

            // Each batch is awaited in full before the next starts, so at most four loads run at
            // once; 10 pending symbols load as 4, 4, then 2.
            const int batchSize = 4;
            for (var offset = 0; offset < pending.Count; offset += batchSize)
            {
                var queues = new List<ExecutionQuoteStream>();
                var loads = new List<Task<bool>>();
                for (var position = offset; position < Math.Min(offset + batchSize, pending.Count); position++)
                {
                    var (symbol, start) = pending[position];
                    // A null minimumObservationNanoseconds becomes long.MinValue, so f(start) wins
                    // the Max.
                    long? minimumNanoseconds = awq.HistoricalEventQuotesEnabled
                        ? Math.Max(BacktestEngine.f(start), minimumObservationNanoseconds.GetValueOrDefault(long.MinValue))
                        : null;
                    var windowStart = aws;
                    // The symbol is marked open before its load finishes, so later calls treat it
                    // as open even if the load returns false.
                    awz.Add(symbol.Symbol);

                    ExecutionQuoteStream queue;
                    Task<bool> load;
                    // A prefetch is reused only if it still holds ahb and its a and ahd match this
                    // window. Clearing ahb hands the stream over once.
                    if (awq.zu.TryGetValue(symbol.Symbol, out var prefetch) &&
                        prefetch.ahb != null && prefetch.a == a && prefetch.ahd == windowStart)
                    {
                        queue = prefetch.ahb;
                        prefetch.ahb = null;
                        queue.MinimumObservation = start;
                        if (minimumNanoseconds.HasValue)
                            queue.MinimumObservationNanoseconds = Math.Max(minimumNanoseconds.Value, prefetch.MinimumObservationNanoseconds);
                        axb.Add(queue);
                        load = BacktestEngine.A(queue, prefetch.ahc, start, windowStart, a);
                        queue.WindowStart = windowStart;
                    }
                    else
                    {
                        // A prefetched stream that does not match is awaited through prefetch.A()
                        // before a fresh stream loads from windowStart to a.
                        if (prefetch?.ahb != null)
                            await prefetch.A();
                        var source = prefetch?.Source ?? awt;
                        queue = new ExecutionQuoteStream(symbol.Symbol, 0, source, source.LoadQuotesAsync(symbol.Symbol, windowStart, a, awu).GetAsyncEnumerator(awu))
                        {
                            MinimumObservation = start,
                            MinimumObservationNanoseconds = minimumNanoseconds
                        };
                        axb.Add(queue);
                        load = queue.A(windowStart, a).AsTask();
                    }

                    var cursor = awr.Cursors[symbol.Symbol];
                    var bar = cursor.ago < cursor.Bars.Count ? cursor.Bars[cursor.ago] : null;
                    // This uses the same rule as the upgrade branch, and each new stream adds one
                    // to exactly one of the two counters.
                    queue.ExecuteWindow = awq.HistoricalEventQuotesEnabled ||
                        awq.wj.RequiresHistoricalQuoteWindow(symbol.Symbol, bar is not null && bar.Timestamp == aws ? bar : null,
                            awq.xp.HistoricalQuoteExecution.Mode == StringTable.cA());
                    axa.Add(symbol.Symbol, queue);
                    awq.zr = awq.zr with
                    {
                        RequestedSymbolMinutes = awq.zr.RequestedSymbolMinutes + (queue.ExecuteWindow ? 1 : 0),
                        ContinuityOnlySymbolMinutes = awq.zr.ContinuityOnlySymbolMinutes + (!queue.ExecuteWindow ? 1 : 0)
                    };
                    awq.zx.Add((queue.Source, symbol.Symbol.Ticker, windowStart, a));
                    queues.Add(queue);
                    loads.Add(load);
                }

                // The results line up by index with queues. A stream whose load returned false
                // stays in axa and axb but never enters axc.
                var loaded = await Task.WhenAll(loads);
                for (var item = 0; item < queues.Count; item++)
                {
                    if (!loaded[item])
                        continue;
                    // The priority is the current quote's source nanoseconds, then the symbol
                    // text.
                    axc.Enqueue(queues[item], (queues[item].Current.SourceTimestampNanoseconds, queues[item].Current.Symbol.ToString()));
                }
            }

            // The versions are saved only after every batch finishes, so an exception during a
            // load leaves the next call free to run again.
            aww = awq.wj.OrderStateVersion;
            awx = awr.Version;
        }
    }
}
