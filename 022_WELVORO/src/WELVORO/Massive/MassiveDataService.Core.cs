/*
 * Downloads trade ticks for a list of symbols in two phases and reports per-symbol errors with a
 * total bar count. The first phase resolves each symbol for the data feed, optionally refreshes
 * corporate actions, prepares a migration and computes a download window, keeping only symbols
 * that are not up to date. The second phase splits the union of those windows into days, reads
 * each day's ticks on background tasks capped by a semaphore, and saves the days strictly oldest
 * first through a queue. Migrations are finalized only after every day is saved, and all of them
 * are disposed at the end.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService
{
    /// <summary>
    /// Downloads the requested symbols day by day and finalizes their archive migrations.
    /// </summary>
    private async Task<MassiveDownloadResult> DownloadSymbolsAsync(
        MassiveDownloadRequest request,
        List<string> symbols,
        Action<MassiveDownloadProgressEvent>? progress,
        CancellationToken cancellationToken)
    {
        // Keys ignore case, so a ticker that fails in several phases keeps only its latest message
        // and is counted once in the result.
        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<DownloadItem>();

        // Phase 1: Resolve the download window of every symbol
        foreach (var symbol in symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = TradingVenueSymbolResolver.ResolveForDataFeed(symbol, TradingVenueIds.Massive);

            // The filter lets cancellation escape only when this token was cancelled; any other
            // exception, including an unrelated OperationCanceledException, is recorded for this
            // ticker and the loop moves on.
            try
            {
                if (request.RefreshCorporateActions)
                {
                    // The returned snapshot is not used here.
                    await GetCorporateActionsSnapshotAsync(normalized.Ticker, cancellationToken)
                        .ConfigureAwait(false);
                }

                var migration = PrepareMigration(normalized);
                var (migratedFrom, migratedTo, isUpToDate) = ResolveDownloadWindow(normalized, request, migration);

                // Up-to-date symbols get no item, so they add no bars but still count as
                // successful.
                if (!isUpToDate)
                {
                    items.Add(new DownloadItem(normalized, migratedFrom, migratedTo, migration));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                errors[normalized.Ticker] = ex.Message;
                logger?.LogError(ex, "[MassiveDataService] Error downloading {Symbol}", normalized);
            }
        }

        long totalBars = 0;

        // Phase 2: Bounded concurrent day processing across all symbols
        if (items.Count > 0)
        {
            // Windows Jan 2–4 and Jan 3–6 give candidate days Jan 2 to Jan 6, with Jan 3 and Jan 4
            // listing both symbols; days no window covers are dropped.
            var firstDay = items.Min(p => p.From);
            var maxDay = items.Max(p => p.To);
            var days = new List<(DateTime Day, List<DownloadItem> SymbolsToFetch)>();

            foreach (var d in EnumerateDaysInRange(firstDay, maxDay))
            {
                var symbolsForDay = items
                    .Where(p => d >= p.From && d <= p.To)
                    .ToList();
                if (symbolsForDay.Count > 0)
                    days.Add((d, symbolsForDay));
            }

            var maxConcurrentDays = configuration.FlatFilesMaxConcurrentDays;
            var totalDays = days.Count;
            var completedDays = 0;

            using var ioSemaphore = new SemaphoreSlim(maxConcurrentDays);
            var pipelineQueue = new Queue<(DateTime Day, List<DownloadItem> SymbolsToFetch, Task<Dictionary<string, List<MassiveTradeTick>>> Task)>();

            try
            {
                foreach (var (day, symbolsForDay) in days)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The permit is taken before the read starts and released in that read's
                    // finally, so at most maxConcurrentDays reads run at once.
                    await ioSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

                    // Each ticker's coverage is limited to this single day at the requested
                    // resolution.
                    var coverage = symbolsForDay.ToDictionary(
                        p => p.Symbol.Ticker,
                        p => GetCoverageRange(ToTimeframe(request.Resolution), day, day),
                        StringComparer.Ordinal);

                    var dayFuture = Task.Run(async () =>
                    {
                        try
                        {
                            return await ReadTicksByTickerAsync(coverage, cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            ioSemaphore.Release();
                        }
                    }, cancellationToken);

                    pipelineQueue.Enqueue((day, symbolsForDay, dayFuture));

                    // Process oldest day while the next ones are loading
                    if (pipelineQueue.Count > maxConcurrentDays)
                    {
                        await SaveNextDayAsync().ConfigureAwait(false);
                    }
                }

                while (pipelineQueue.Count > 0)
                {
                    await SaveNextDayAsync().ConfigureAwait(false);
                }

                foreach (var item in items)
                {
                    // Symbols with a recorded error are not finalized, so their partly saved data
                    // is left unfinalized.
                    if (item.Migration == null || errors.ContainsKey(item.Symbol.Ticker))
                        continue;

                    try
                    {
                        await FinalizeMigrationAsync(item.Symbol, item.Migration, cancellationToken).ConfigureAwait(false);
                        // The third element of each migration query entry is summed into the bar
                        // total, and only after finalization succeeds.
                        totalBars += item.Migration.Queries.Sum(q => q.Item3);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        errors[item.Symbol.Ticker] = ex.Message;
                        logger?.LogError(ex, "[MassiveDataService] Error finalizing {Symbol}", item.Symbol);
                    }
                }
            }
            finally
            {
                // Drain remaining in-flight tasks to avoid unobserved exceptions
                while (pipelineQueue.Count > 0)
                {
                    // Queued reads are awaited before the using block disposes the semaphore, so
                    // their Release calls run first and their exceptions are observed.
                    var pending = pipelineQueue.Dequeue().Task;
                    try { await pending.ConfigureAwait(false); }
                    catch { /* discard remaining errors */ }
                }

                foreach (var item in items)
                {
                    // Every item's migration is disposed, whether it succeeded or failed.
                    item.Migration?.Dispose();
                }
            }

            async Task SaveNextDayAsync()
            {
                var (_, symbolsToFetch, dayTask) = pipelineQueue.Dequeue();
                // A failed day read is not caught here; it ends the whole download through the
                // outer finally.
                var dayTicks = await dayTask.ConfigureAwait(false);

                foreach (var item in symbolsToFetch)
                {
                    // A symbol that failed on an earlier day skips all its later days.
                    if (item.Migration == null || errors.ContainsKey(item.Symbol.Ticker))
                        continue;

                    // A symbol with no ticks that day is still saved with an empty list.
                    var ticks = dayTicks.TryGetValue(item.Symbol.Ticker, out var symbolTicks)
                        ? symbolTicks
                        : new List<MassiveTradeTick>();

                    try
                    {
                        await SaveTradeTicksAsync(item.Symbol, item.Migration, ticks, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        errors[item.Symbol.Ticker] = ex.Message;
                        logger?.LogError(ex, "[MassiveDataService] Error downloading {Symbol}", item.Symbol);
                    }
                }

                // No locking is needed because SaveNextDayAsync is awaited one call at a time. The
                // percentage uses integer division, so 7 of 9 days gives 77.
                var done = ++completedDays;
                // Progress is logged every 20th day and on the last one.
                if (done % 20 == 0 || done == totalDays)
                {
                    logger?.LogInformation("[MassiveDataService] Progress: {Done}/{Total} days ({Pct}%)",
                        done, totalDays, (done * 100) / totalDays);
                }
            }
        }

        // Success requires an empty error map; SuccessfulSymbols is the input count minus the
        // number of failed tickers.
        return new MassiveDownloadResult
        {
            Success = errors.Count == 0,
            TotalSymbols = symbols.Count,
            SuccessfulSymbols = symbols.Count - errors.Count,
            TotalBars = totalBars,
            Errors = errors
        };
    }
}
