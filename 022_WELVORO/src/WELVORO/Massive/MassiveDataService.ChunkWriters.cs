/*
 * Nested helper classes of MassiveDataService that carry per-chunk state for loading bars, trade
 * ticks, aggregates and archives. Each writer awaits a shared reader (GetAggregateBarsAsync or
 * ReadTradeTicksFromFileAsync) and then appends the returned list to a collection owned by its
 * request or batch. If no completion callback was set, the writer fills it with its own mark
 * method before passing it on. ArchiveDownloader downloads an object first and only then loads a
 * receipt from the same path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class ChunkRequest
    {
        internal async Task WriteBarsAsync(string ticker)
        {
            // The ??= stores MarkBarsDone in the callback field on first use, so later calls reuse
            // that delegate unless another was assigned beforehand.
            List<MassiveAggregateBar> bars = await GetAggregateBarsAsync(
                ticker,
                request.Symbol,
                chunkStart,
                request.coverageKey,
                request.from,
                request.to,
                request.cancellationToken,
                callback ??= MarkBarsDone).ConfigureAwait(false);
            // Results are appended rather than replacing, so several chunks accumulate into the
            // request's single bar list.
            request.bars.AddRange(bars);
        }

        internal void MarkBarsDone()
        {
            BarsDone = true;
        }

        internal void MarkBarsCanceled()
        {
            BarsCanceled = true;
        }
    }

    private sealed class TickRangeState
    {
        public string Symbol;

        public DateTime From;

        public DateTime To;

        public CancellationToken CancellationToken;

        public List<MassiveTradeTick> Ticks;
    }

    private sealed class TickSymbolState
    {
        public DateTime StartTime;

        public bool TradesDone;

        public TickRangeState Batch;

        public Action OnTradesDone;

        internal async Task WriteTradesAsync(string ticker)
        {
            List<MassiveTradeTick> ticks = await ReadTradeTicksFromFileAsync(
                ticker,
                Batch.Symbol,
                StartTime,
                Batch.From,
                Batch.To,
                Batch.CancellationToken,
                OnTradesDone ??= MarkTradesDone).ConfigureAwait(false);
            // Batch and its Ticks list must already exist here, or this line throws.
            Batch.Ticks.AddRange(ticks);
        }

        internal void MarkTradesDone()
        {
            TradesDone = true;
        }
    }

    private sealed class AggregateFetcher
    {
        public Action OnStarted;

        public Func<string, Task> Fetch;

        public string Ticker;

        internal async Task FetchAggregateAsync(string value)
        {
            // OnStarted is skipped when null, but a null Fetch throws when invoked.
            OnStarted?.Invoke();
            await Fetch(value).ConfigureAwait(false);
        }
    }

    private sealed class ArchiveDownloader
    {
        public MassiveFlatFileClient Client;

        public string FileName;

        public DateTime Date;

        public AggregateFetcher Fetcher;

        internal async Task DownloadArchiveAsync(string path, CancellationToken cancellationToken)
        {
            // The download is awaited before LoadReceiptAsync runs on the same path, so the two
            // steps never overlap.
            await Client.DownloadObjectAsync(Fetcher.Ticker, path, cancellationToken, 0L).ConfigureAwait(false);
            await LoadReceiptAsync(path, Fetcher.Ticker, FileName, Date, cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed partial class TickerDetailsReader
    {
        public IReadOnlyCollection<MassiveTickerDetails> Details;
    }
}
