/*
 * Validates a download request, normalizes and de-duplicates its tickers, and then runs the
 * download while holding two locks. The first is an in-process lease from DownloadLocks and the
 * second is a cross-process file lock under the archive root. Both use a key that depends only on
 * CompactArchive. If either lock is not free at once, the progress callback is told that the call
 * is waiting, and it gets a cleared event once both locks are held. The completed callback then
 * runs, DownloadSymbolsAsync produces the result, cleanup runs afterwards, and the locks are
 * released in reverse order.
 */
using WELVORO.Core.Concurrency;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Validation failures throw before any lock is taken, so neither callback runs for an invalid
    /// request. The completed and cleanup callbacks run only after both locks are held.
    /// </summary>
    public async Task<MassiveDownloadResult> DownloadAsync(
        MassiveDownloadRequest request, 
        Action<MassiveDownloadProgressEvent>? progress = null,
        Action? completed = null,
        Action? cleanup = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(request, Resources.Messages.bw());

        if (!Enum.IsDefined(request.Resolution))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.bw(), Resources.Messages.LD());
        }

        // Compact archives are accepted only for Tick or QuoteTick resolution.
        if (request.CompactArchive
            && request.Resolution is not (MassiveDownloadResolution.Tick or MassiveDownloadResolution.QuoteTick))
        {
            throw new ArgumentException(Resources.Messages.Ld(), Resources.Messages.bw());
        }

        if (!Enum.IsDefined(request.QuoteStorageMode))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.bw(), Resources.Messages.LE());
        }

        // A compact QuoteTick archive also requires ExecutionCore quote storage.
        if (request.CompactArchive
            && request.Resolution == MassiveDownloadResolution.QuoteTick
            && request.QuoteStorageMode != MassiveQuoteStorageMode.ExecutionCore)
        {
            throw new ArgumentException(Resources.Messages.Le(), Resources.Messages.bw());
        }

        // Undefined transport values are rejected. NewestFirstRest is valid only for a compact
        // QuoteTick archive in ExecutionCore mode.
        if (!Enum.IsDefined(request.QuoteArchiveTransport)
            || (request.QuoteArchiveTransport == MassiveQuoteArchiveTransport.NewestFirstRest
                && (!request.CompactArchive
                    || request.Resolution != MassiveDownloadResolution.QuoteTick
                    || request.QuoteStorageMode != MassiveQuoteStorageMode.ExecutionCore)))
        {
            throw new ArgumentException(Resources.Messages.LF(), Resources.Messages.bw());
        }

        // DayScopedRest is valid only for a compact Tick archive.
        if (!Enum.IsDefined(request.TradeArchiveTransport)
            || (request.TradeArchiveTransport == MassiveTradeArchiveTransport.DayScopedRest
                && (!request.CompactArchive
                    || request.Resolution != MassiveDownloadResolution.Tick)))
        {
            throw new ArgumentException(Resources.Messages.Lf(), Resources.Messages.bw());
        }

        if (request.MaxDegreeOfParallelism <= 0)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.bw(), Resources.Messages.LG());
        }

        if (request.Symbols is null || request.Symbols.Count == 0)
        {
            throw new ArgumentException(Resources.Messages.Lg(), Resources.Messages.bw());
        }

        // Dates are compared only after normalization, so equal dates pass and cover a single day.
        if (NormalizeDownloadDateUtc(request.ToDate) < NormalizeDownloadDateUtc(request.FromDate))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.bw(), Resources.Messages.bX());
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Normalizing before Distinct means two inputs that normalize to the same ticker are
        // downloaded once, and symbols.Count reflects that.
        List<string> symbols = request.Symbols
            .Select(NormalizeHistoricalStockTicker)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Set when either lock had to be waited for, so that a cleared waiting event is sent
        // later.
        bool isWaitingForLock = false;

        // Every request with the same CompactArchive value shares one key, whatever its symbols or
        // resolution.
        string lockSuffix = request.CompactArchive
            ? Resources.Messages.LH()
            : Resources.Messages.bg();
        string downloadLockKey = lockSuffix;
        // TryAcquire returns null when the lease is held elsewhere, and the waiting event is
        // raised before the await.
        IDisposable? lease = DownloadLocks.TryAcquire(downloadLockKey);

        if (lease is null)
        {
            isWaitingForLock = true;
            RaiseProgress(CreateProgressEvent(request.Resolution, symbols.Count, Resources.Messages.Lh()), progress);
            lease = await DownloadLocks.AcquireAsync(downloadLockKey, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            string lockDirectory = Path.Combine(archiveRoot, Resources.Messages.bQ());
            string lockName = string.Concat(Resources.Messages.LI(), downloadLockKey);
            // The file lock name embeds the same key, which extends the serialization to other
            // processes that use this archive root.
            CrossProcessFileLock? fileLock = CrossProcessFileLock.TryAcquire(lockDirectory, lockName);

            if (fileLock is null)
            {
                isWaitingForLock = true;
                RaiseProgress(CreateProgressEvent(request.Resolution, symbols.Count, Resources.Messages.Li()), progress);

                if (request.CompactArchive)
                {
                    fileLock = await CrossProcessFileLock.AcquireUntilAvailableAsync(
                        lockDirectory,
                        lockName,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    fileLock = await CrossProcessFileLock.AcquireAsync(
                        lockDirectory,
                        lockName,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            try
            {
                // Sent only after a wait, with WaitingForLock false, so a listener can clear its
                // waiting state.
                if (isWaitingForLock)
                {
                    RaiseProgress(new MassiveDownloadProgressEvent
                    {
                        Resolution = request.Resolution,
                        TotalSymbols = symbols.Count,
                        WaitingForLock = false
                    }, progress);
                }

                // Waiting can take a long time, so cancellation is checked again before completed
                // is invoked.
                cancellationToken.ThrowIfCancellationRequested();
                completed?.Invoke();

                try
                {
                    return await DownloadSymbolsAsync(
                            request,
                            symbols,
                            progress,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Runs whether the download returns, throws or is cancelled, but not when the
                    // call fails before reaching this try.
                    cleanup?.Invoke();
                }
            }
            finally
            {
                // The file lock is released before the in-process lease, which is the reverse of
                // the order they were taken in.
                fileLock?.Dispose();
            }
        }
        finally
        {
            lease?.Dispose();
        }
    }
}
