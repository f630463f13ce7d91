/*
 * Routes a symbol-list download to one of several strategies and combines the per-symbol outcomes
 * into one result. Compact-archive and flat-file tick requests go to dedicated bulk paths, and the
 * result can then be passed on for a corporate-action refresh. Every other request downloads each
 * symbol directly, either in parallel or in a sequential loop. Both loops share a case-insensitive
 * error map and two counters updated with Interlocked. A symbol that fails is logged and recorded
 * without stopping the others, while cancellation of the caller's token propagates.
 */
using System.Collections.Concurrent;
using WELVORO.Core.DataFeed;
using WELVORO.Data.Repositories;
using WELVORO.Data.Enums;
using Microsoft.Extensions.Logging;
using WELVORO.Data.Simulation.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.LiveBroker.Interfaces;

namespace WELVORO.Massive;

/// <summary>
/// Downloads and imports Massive.com historical data into the WELVORO database.
/// Supports parallel downloads, Flat Files routing, and progress reporting.
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Downloads and imports historical data for a list of symbols.
    /// </summary>
    private async Task<MassiveDownloadResult> DownloadSymbolsAsync(
        MassiveDownloadRequest request,
        List<string> symbols,
        Action<MassiveDownloadProgressEvent>? onProgress,
        CancellationToken cancellationToken)
    {
        // Compact archives are handled before the session is taken, so this path runs without the
        // session acquired below.
        if (request.CompactArchive)
        {
            MassiveDownloadResult compacted = await DownloadAsync2(request, onProgress, cancellationToken).ConfigureAwait(false);
            return request.RefreshCorporateActions
                ? await ContinueDownloadAsync(symbols, compacted, cancellationToken).ConfigureAwait(false)
                : compacted;
        }

        // The session stays held until the method returns, across every branch below, and is then
        // disposed asynchronously.
        await using IAsyncDisposable? session = TakeSession();

        int requestedParallelism = request.MaxDegreeOfParallelism;
        MassiveDownloadResolution resolution = request.Resolution;
        bool tickResolution = resolution == MassiveDownloadResolution.TradeTick ||
                              resolution == MassiveDownloadResolution.QuoteTick;
        // Tick resolutions force a single worker. A requested value of 0 or below also ends up in
        // the sequential loop, because only values above 1 take the parallel branch.
        int parallelism = tickResolution ? 1 : requestedParallelism;

        if (parallelism != requestedParallelism)
        {
            logger?.LogInformation(
                "Tick downloads run one symbol at a time; MaxDegreeOfParallelism={Parallelism} is ignored",
                requestedParallelism);
        }

        if (resolution == MassiveDownloadResolution.TradeTick &&
            FlatFileClient != null &&
            configuration.PreferFlatFiles)
        {
            MassiveDownloadResult flatFileResult = await DownloadTickersAsync(symbols, request, onProgress, cancellationToken).ConfigureAwait(false);
            return request.RefreshCorporateActions
                ? await ContinueDownloadAsync(symbols, flatFileResult, cancellationToken).ConfigureAwait(false)
                : flatFileResult;
        }

        // A quote-tick request for one symbol does not take this bulk overload and falls through
        // to the per-symbol loop. Unlike the trade-tick path, this branch never refreshes
        // corporate actions.
        if (resolution == MassiveDownloadResolution.QuoteTick &&
            FlatFileClient != null &&
            configuration.PreferFlatFiles &&
            symbols.Count > 1)
        {
            return await DownloadSymbolsAsync(symbols, request, onProgress, cancellationToken).ConfigureAwait(false);
        }

        // Keys compare case-insensitively, so two symbols that differ only in case share one error
        // entry.
        var errors = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int completedCount = 0;
        long totalBarsStored = 0;

        if (parallelism > 1)
        {
            logger?.LogInformation(
                "Starting parallel download for {Count} symbols (MaxDegreeOfParallelism={Parallelism})",
                symbols.Count, parallelism);

            await Parallel.ForEachAsync(
                symbols,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = parallelism,
                    CancellationToken = cancellationToken
                },
                async (symbol, ct) =>
                {
                    try
                    {
                        ct.ThrowIfCancellationRequested();

                        var target = TradingVenueSymbolResolver.ResolveForDataFeed(symbol);

                        // Options always use REST. This branch is reached only for non-tick
                        // resolutions, because tick resolutions force parallelism to 1.
                        bool useFlatFiles = FlatFileClient is not null &&
                                            request.AssetType != MassiveAssetClass.Option &&
                                            configuration.PreferFlatFiles &&
                                            request.Resolution != MassiveDownloadResolution.QuoteTick;

                        long barsForSymbol;

                        if (useFlatFiles)
                        {
                            barsForSymbol = await DownloadFromFlatFilesAsync(target, request, onProgress, ct);
                        }
                        else
                        {
                            barsForSymbol = await DownloadFromRestAsync(target, request, onProgress, ct);
                        }

                        Interlocked.Add(ref totalBarsStored, barsForSymbol);

                        // Progress is raised after each symbol finishes, in completion order, and
                        // BarsDownloaded is the running total across all workers.
                        int done = Interlocked.Increment(ref completedCount);
                        onProgress?.Invoke(new MassiveDownloadProgressEvent
                        {
                            Symbol = target.Ticker,
                            Resolution = request.Resolution,
                            CompletedSymbols = done,
                            TotalSymbols = symbols.Count,
                            BarsDownloaded = Interlocked.Read(ref totalBarsStored)
                        });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // The parallel branch keys errors by the raw input symbol, while the
                        // sequential branch uses the resolved ticker.
                        errors[symbol] = ex.Message;
                        logger?.LogError(ex, "Failed to download {Symbol}", symbol);
                    }
                }).ConfigureAwait(false);
        }
        else
        {
            foreach (string symbol in symbols)
            {
                // These values are captured before the download so that mid-symbol progress stays
                // consistent. For example, if 100 bars are stored so far and the current symbol
                // has reported 40, the event shows CompletedSymbols 1 and BarsDownloaded 140 until
                // this symbol finishes.
                int completedBefore = completedCount;
                long barsBefore = Interlocked.Read(ref totalBarsStored);

                // The cancellation check and symbol resolution sit outside the try, so an
                // exception from either ends the whole loop instead of being recorded for one
                // symbol.
                cancellationToken.ThrowIfCancellationRequested();
                var target = TradingVenueSymbolResolver.ResolveForDataFeed(symbol);

                try
                {
                    // The sequential branch always calls DownloadTicksAsync, including for a
                    // non-tick resolution with parallelism 1.
                    long barsForSymbol = await DownloadTicksAsync(
                        target,
                        request,
                        progress =>
                        {
                            // Only the fourth element of the progress tuple, the bars counted for
                            // this symbol so far, is used.
                            var (_, _, _, symbolBars) = progress;
                            RaiseProgress(new MassiveDownloadProgressEvent
                            {
                                Symbol = target.Ticker,
                                Resolution = request.Resolution,
                                CompletedSymbols = completedBefore,
                                TotalSymbols = symbols.Count,
                                BarsDownloaded = barsBefore + symbolBars
                            }, onProgress);
                        },
                        cancellationToken).ConfigureAwait(false);

                    Interlocked.Add(ref totalBarsStored, barsForSymbol);

                    int done = Interlocked.Increment(ref completedCount);
                    RaiseProgress(new MassiveDownloadProgressEvent
                    {
                        Symbol = target.Ticker,
                        Resolution = request.Resolution,
                        CompletedSymbols = done,
                        TotalSymbols = symbols.Count,
                        BarsDownloaded = Interlocked.Read(ref totalBarsStored)
                    }, onProgress);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // The filter lets an OperationCanceledException escape only when the caller's
                    // token is cancelled. Any other cancellation, or any other exception, is
                    // stored as this symbol's error.
                    errors[target.Ticker] = ex.Message;
                    logger?.LogError(ex, "Failed to download {Symbol}", target);
                }
            }
        }

        // Success means no symbol recorded an error. The concurrent map is copied into a plain
        // dictionary that keeps the case-insensitive comparer.
        return new MassiveDownloadResult
        {
            Success = errors.IsEmpty,
            TotalSymbols = symbols.Count,
            SuccessfulSymbols = completedCount,
            TotalBars = Interlocked.Read(ref totalBarsStored),
            Errors = new Dictionary<string, string>(errors, StringComparer.OrdinalIgnoreCase)
        };
    }
}
