/*
 * Serializes continuous-contract builds by taking an in-process semaphore for the store's full
 * path, then a cross-process file lock named from the provider and ticker keys, and holding both
 * in a GateLease while BuildCoreAsync runs.
 */
using WELVORO.Core.Concurrency;
using App.Text;

namespace WELVORO.Data.Futures;
public sealed partial class FuturesContinuousContractService
{
    public static async Task<IDisposable> AcquireSeriesLockAsync(
        string store, string providerId, string root, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(store, StringTable.Literal86());
        var providerKey = NormalizeKey(providerId);
        var tickerKey = ValidateTicker(root).ToUpperInvariant();
        // The key is the full path only, so every series in one store shares this semaphore within
        // the process, and different relative spellings of the same directory share one gate.
        var semaphore = GateByKey.GetOrAdd(
            Path.GetFullPath(store), static _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var fileLock = await CrossProcessFileLock
                .AcquireUntilAvailableAsync(
                    Path.Combine(store, StringTable.Literal243()),
                    StringTable.LoadString1165() + providerKey + StringTable.Literal241() + tickerKey,
                    cancellationToken)
                .ConfigureAwait(false);
            return new GateLease(semaphore, fileLock);
        }
        catch
        {
            // If the file lock fails or is cancelled, no lease has been returned yet, so the
            // semaphore is released here.
            semaphore.Release();
            throw;
        }
    }

    public async Task<FuturesContinuousBuildResult> BuildAndSaveAsync(
        FuturesContinuousBuildOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options, StringTable.Literal3());
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ProviderId, StringTable.LoadString1166());
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Root, StringTable.LoadString1167());
        // The lease is disposed only after BuildCoreAsync completes or throws.
        using var writeLock = await AcquireSeriesLockAsync(
                cacheRoot, options.ProviderId, options.Root, cancellationToken)
            .ConfigureAwait(false);
        return await BuildCoreAsync(options, cancellationToken).ConfigureAwait(false);
    }
}
