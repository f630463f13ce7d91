/*
 * Downloads historical bars for a batch of symbols and stores them, one symbol at a time, with
 * several symbols in parallel. DownloadAsync validates the request and holds a session lease for
 * the whole run. It removes duplicate symbols and hands each one to context.DownloadSymbolAsync,
 * which shares counters and dictionaries through one DownloadContext. The result is built from
 * that shared state once every symbol has finished. DownloadBarsAsync handles a single symbol:
 * equities are saved to quoteArchive, while crypto uses a clamped range and historyStore.
 */
using WELVORO.Core.Models;
using Orders;
using Bar = Orders.Bar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Alpaca;

/// <summary>
/// Read-only Alpaca market-data acquisition service.
/// </summary>
public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Download market data for one or more symbols.
    /// </summary>
    public async Task<AlpacaDownloadResult> DownloadAsync(AlpacaDownloadRequest request, CancellationToken cancellationToken = default)
    {
        DownloadContext context = new DownloadContext();
        context.Service = this;
        context.Request = request;

        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(request);

        // A request must use the asset class that configuration.UseCrypto selects, so one service
        // instance serves only equities or only crypto.
        if (request.AssetClass != (configuration.UseCrypto ? AssetClass.Crypto : AssetClass.Equity))
        {
            throw new ArgumentException("Request asset class must match configured UseCrypto setting.", nameof(request));
        }

        using IDisposable lease = await OpenSessionAsync(cancellationToken).ConfigureAwait(false);

        // These dictionaries ignore case, so "aapl" and "AAPL" share one entry. An empty
        // SymbolAliases at the end means Success, and its entries become Errors.
        context.SymbolAliases = new(StringComparer.OrdinalIgnoreCase);
        context.DiscardCountsBySymbol = new(StringComparer.OrdinalIgnoreCase);
        context.TotalBytes = 0;
        context.ProcessedCount = 0;
        context.RetryCount = 0;
        context.SyncRoot = new object();
        // Blank symbols are dropped and duplicates are merged without regard to case. For example,
        // ["AAPL","aapl"," "] leaves one entry. This list is both what gets iterated and what is
        // reported as TotalSymbols.
        context.FailedSymbols = request.Symbols
            .Where(static symbol => !string.IsNullOrWhiteSpace(symbol))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only values from 1 to 4 pass this check; 0 or 5 throws.
        if (request.MaxDegreeOfParallelism is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.MaxDegreeOfParallelism, "MaxDegreeOfParallelism must be at least 1.");
        }

        // If the token is cancelled, ForEachAsync throws instead of returning, so no partial
        // result is built.
        await Parallel.ForEachAsync(context.FailedSymbols, new ParallelOptions
        {
            MaxDegreeOfParallelism = request.MaxDegreeOfParallelism,
            CancellationToken = cancellationToken,
        }, context.DownloadSymbolAsync).ConfigureAwait(false);

        // The dictionaries are copied, so the result does not refer to the context's collections.
        // Interlocked.Read gives an atomic 64-bit read of the counter that the workers update.
        return new AlpacaDownloadResult
        {
            Success = context.SymbolAliases.Count == 0,
            TotalSymbols = context.FailedSymbols.Count,
            SuccessfulSymbols = context.ProcessedCount,
            TotalBars = Interlocked.Read(ref context.TotalBytes),
            Errors = new Dictionary<string, string>(context.SymbolAliases, StringComparer.OrdinalIgnoreCase),
            QuoteDiscards = new Dictionary<string, AlpacaQuoteDiscardCounts>(context.DiscardCountsBySymbol, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Returns the number of bars fetched and stored for one symbol, or 0 when there were none.
    /// </summary>
    private async Task<long> DownloadBarsAsync(
        Symbol target,
        string feed,
        AlpacaDownloadResolution resolution,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken)
    {
        if (!configuration.UseCrypto)
        {
            IReadOnlyList<Bar> items = await GetHistoricalBarsAsync(target.Ticker, feed, from, to, cancellationToken).ConfigureAwait(false);
            // An empty fetch returns before the archive is touched.
            if (items.Count == 0)
            {
                return 0;
            }

            if (resolution == AlpacaDownloadResolution.Daily)
            {
                await quoteArchive.Value.SaveDailyBarsAsync(target.Ticker, target.AssetClass, items, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await quoteArchive.Value.SaveMinuteBarsAsync(target.Ticker, target.AssetClass, items, cancellationToken).ConfigureAwait(false);
            }

            return items.Count;
        }

        (DateTime start, DateTime end) = GetClampedRange(
            from,
            to,
            resolution == AlpacaDownloadResolution.Daily ? TimeSpan.TicksPerDay : TimeSpan.TicksPerMinute);
        // The range is clamped at day or minute granularity to match the resolution. If the
        // clamped end falls before the start, nothing is fetched.
        if (end < start)
        {
            return 0;
        }

        IReadOnlyList<Bar2> batch = await FetchBarsAsync(target.Ticker, feed, start, end, cancellationToken).ConfigureAwait(false);
        // The bars are stored first. The range is then recorded together with the batch count,
        // including a count of zero.
        await historyStore.LoadBarsAsync(target.Ticker, batch, resolution == AlpacaDownloadResolution.Daily, cancellationToken).ConfigureAwait(false);
        await historyStore.LoadRangeAsync(
                target.Ticker,
                resolution == AlpacaDownloadResolution.Daily ? "daily" : "minute",
                start,
                end,
                cancellationToken,
                batch.Count)
            .ConfigureAwait(false);
        return batch.Count;
    }
}
