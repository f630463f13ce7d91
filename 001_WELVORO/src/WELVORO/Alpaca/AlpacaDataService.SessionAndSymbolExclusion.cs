/*
 * Holds the work for one storage-download session: opening a session takes in-process and
 * cross-process locks on the storage directories, and each symbol's download goes through here. A
 * per-symbol download picks its source by the requested resolution and turns any non-cancellation
 * failure into a recorded error message. It then updates the shared counters under one lock and
 * raises a progress event. Two small holder types pair a set of excluded symbols with a byte
 * payload that can be written to a stream.
 */
using WELVORO.Core;
using WELVORO.Core.Concurrency;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// For each distinct storage directory, takes the keyed in-process lock first and then the
    /// cross-process lock file, returning them as one disposable. The caller owns the result and
    /// must dispose it to release every lock.
    /// </summary>
    private async Task<IDisposable> OpenSessionAsync(
        CancellationToken token)
    {
        List<IDisposable> acquiredLocks =
            new();

        // If the quote tick directory resolves to the data folder itself, the two entries collapse
        // into one below. That case yields one directory and two locks instead of two and four.
        string[] candidates =
        [
            Path.GetFullPath(this.dataFolder),
            AlpacaStoragePaths.ResolveQuoteTickDirectory(this.dataFolder)
        ];

        // Sorting the directories case-insensitively means every session takes the locks in the
        // same order. Two sessions therefore never hold one directory each while waiting on the
        // other.
        string[] directories =
            candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        try
        {
            for (int index = 0;
                 index < directories.Length;
                 index++)
            {
                string directory =
                    directories[index];

                IDisposable directoryLock =
                    await keyedAsyncLock
                    .AcquireAsync(directory, token)
                    .ConfigureAwait(false);

                acquiredLocks.Add(directoryLock);

                // The lock file sits inside the directory under the storage-mutation lock file
                // name. The same name is also passed as the second argument.
                CrossProcessFileLock fileLock =
                    await CrossProcessFileLock
                    .AcquireAsync(
                        Path.Combine(
                            directory,
                            AlpacaStoragePaths
                            .StorageMutationLockFileName),
                        AlpacaStoragePaths
                        .StorageMutationLockFileName,
                        token)
                    .ConfigureAwait(false);

                acquiredLocks.Add(fileLock);
            }

            return new DisposableGroup(acquiredLocks);
        }
        catch
        {
            // If any acquisition fails or is cancelled, the locks already taken are released in
            // reverse order before rethrowing. A partial acquisition therefore never leaves a
            // directory locked.
            for (int index = acquiredLocks.Count - 1;
                 index >= 0;
                 index--)
            {
                acquiredLocks[index].Dispose();
            }

            throw;
        }
    }

    private sealed partial class DownloadContext
    {
        /// <summary>
        /// Downloads one symbol and never throws except on cancellation of the given token. Every
        /// other failure becomes an error message recorded against the ticker, and the shared
        /// progress counters are updated either way.
        /// </summary>
        internal async ValueTask DownloadSymbolAsync(
            string symbol,
            CancellationToken token)
        {
            Symbol currentSymbol =
                TradingVenueSymbolResolver.ResolveForDataFeed(symbol, this.Service.DataVenueId);
            long acceptedCount = 0;
            string? errorMessage = null;

            try
            {
                long downloaded;

                if (this.Request.Resolution == AlpacaDownloadResolution.QuoteTick)
                {
                    QuoteLoadResult result =
                        await this.Service.LoadCachedRangeAsync(
                            currentSymbol,
                            this.Request.FromDate,
                            this.Request.ToDate,
                            this.Request.ResumeIfPossible,
                            token)
                        .ConfigureAwait(false);

                    // Discard counts are stored per ticker before the zero-accepted check. They
                    // stay available even when that check fails the symbol.
                    this.DiscardCountsBySymbol[currentSymbol.Ticker] =
                        result.DiscardCounts;

                    // A failure here needs both conditions: accepted 0 with 5 discards throws.
                    // Accepted 0 with 0 discards counts as a success of 0 records.
                    if (result.AcceptedCount == 0 && result.DiscardCounts.Total > 0)
                    {
                        InvalidDataException ex =
                            new(
                                $"Alpaca {(this.Service.configuration.UseCrypto ? "crypto" : "stock")} quote download for {currentSymbol.Ticker} discarded " +
                                $"{result.DiscardCounts.Total} invalid record(s) " +
                                $"({result.DiscardCounts.NonPositivePrice} non-positive price, " +
                                $"{result.DiscardCounts.CrossedPrice} crossed quote) " +
                                $"and retained no valid record; {result.ExplicitClosedMarketDayCount} day(s) explicitly closed " +
                                $"under Alpaca's official calendar across {result.QueriedDayCount} queried market session day(s). " +
                                $"Cache or replay will not start until the provider returns valid records for the full " +
                                $"trading range.");

                        // This is thrown inside the try, so the catch below records its message as
                        // the symbol's error instead of letting it propagate.
                        throw ex;
                    }

                    downloaded =
                        result.AcceptedCount;
                }
                else
                {
                    // Tick downloads trades, while minute and daily download bars with the "1Min"
                    // or "1Day" timeframe. Any other resolution throws NotSupportedException,
                    // which is also caught and recorded as an error.
                    downloaded = this.Request.Resolution switch
                    {
                        AlpacaDownloadResolution.Tick =>
                            await this.Service.DownloadTradesAsync(
                                currentSymbol,
                                this.Request.FromDate,
                                this.Request.ToDate,
                                token,
                                this.Request.ResumeIfPossible)
                            .ConfigureAwait(false),

                        AlpacaDownloadResolution.Minute =>
                            await this.Service.DownloadBarsAsync(
                                currentSymbol,
                                "1Min",
                                this.Request.Resolution,
                                this.Request.FromDate,
                                this.Request.ToDate,
                                token,
                                this.Request.ResumeIfPossible)
                            .ConfigureAwait(false),

                        AlpacaDownloadResolution.Daily =>
                            await this.Service.DownloadBarsAsync(
                                currentSymbol,
                                "1Day",
                                this.Request.Resolution,
                                this.Request.FromDate,
                                this.Request.ToDate,
                                token,
                                this.Request.ResumeIfPossible)
                            .ConfigureAwait(false),

                        _ =>
                            throw new NotSupportedException(
                                $"Unsupported Alpaca resolution: {this.Request.Resolution}")
                    };
                }

                acceptedCount =
                    downloaded;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation of this token propagates, and then without touching the
                // counters. An OperationCanceledException from another source is handled as an
                // ordinary failure.
                throw;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;

                this.Service.logger?.LogError(
                    ex,
                    "Alpaca download failed for {Symbol}.",
                    currentSymbol);
            }

            // The counter updates and the event run under SyncRoot, so each event reports a
            // consistent snapshot when several symbols finish at once. With 3 attempts and 1
            // failure, RetryCount is 3, ProcessedCount is 2 and SymbolAliases holds 1 entry.
            lock (this.SyncRoot)
            {
                int attempted = this.RetryCount;

                this.RetryCount =
                    attempted + 1;

                if (errorMessage is not null)
                {
                    this.SymbolAliases[currentSymbol.Ticker] = errorMessage;
                }
                else
                {
                    int completed = this.ProcessedCount;

                    this.ProcessedCount =
                        completed + 1;

                    this.TotalBytes =
                        this.TotalBytes + acceptedCount;
                }

                // The handler runs while the lock is held. Errors is a new dictionary, so later
                // failures do not change what the handler received.
                this.Service.downloadProgressHandler?.Invoke(
                    this.Service,
                    new AlpacaDownloadProgressEvent
                    {
                        Symbol = currentSymbol.Ticker,
                        Resolution = this.Request.Resolution,
                        CompletedSymbols =
                            Volatile.Read(in this.ProcessedCount),
                        AttemptedSymbols = this.RetryCount,
                        FailedSymbols = this.SymbolAliases.Count,

                        Errors =
                            new Dictionary<string, string>(
                                this.SymbolAliases,
                                StringComparer.OrdinalIgnoreCase),

                        TotalSymbols =
                            this.FailedSymbols.Count,

                        BarsDownloaded =
                            Interlocked.Read(in this.TotalBytes),
                    });
            }
        }
    }

    /// <summary>
    /// Pairs a set of excluded symbols with a payload. A lookup is an exact match under whatever
    /// comparer the set was built with.
    /// </summary>
    private sealed class SymbolExclusion
    {
        internal bool IsNotExcludedSymbol(string symbol)
        {
            return !ExcludedSymbols.Contains(symbol);
        }

        internal Task WritePayloadAsync(Stream stream, CancellationToken cancellationToken)
        {
            // Writes the whole payload; AsTask turns the ValueTask into a Task.
            return
                stream.WriteAsync(
                    Payload,
                    cancellationToken)
                .AsTask();
        }

        /// <summary>
        /// Neither public field has an initializer, so both must be assigned before either method
        /// is called.
        /// </summary>
        public HashSet<string> ExcludedSymbols;

        public byte[] Payload;
    }

    /// <summary>
    /// Same shape as SymbolExclusion, but the symbol is trimmed before the lookup. With "SPY"
    /// excluded, " SPY " returns false, and a null or whitespace symbol returns true.
    /// </summary>
    private sealed class InstrumentSnapshot
    {
        internal bool IsNotExcludedTrimmedSymbol(string symbol)
        {
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                return !ExcludedSymbols.Contains(symbol.Trim());
            }

            return true;
        }

        internal Task WriteBytesAsync(Stream stream, CancellationToken cancellationToken)
        {
            return
                stream.WriteAsync(
                    Payload,
                    cancellationToken)
                .AsTask();
        }

        /// <summary>
        /// Like the fields above, both must be set before the methods run.
        /// </summary>
        public HashSet<string> ExcludedSymbols;

        public byte[] Payload;
    }
}
