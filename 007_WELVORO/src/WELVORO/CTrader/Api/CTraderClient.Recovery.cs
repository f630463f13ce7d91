/*
 * Recovers client state for a cTrader connection: loading symbol ids from an on-disk cache or the
 * server, reauthorizing after a fault, and resubscribing trendbar streams after a reconnect.
 * Symbol loading takes an in-process lock and a cross-process file lock on the same key, so
 * loaders are serialized around the cache read, fetch and write. Fault handling needs a refreshed,
 * non-blank token before it reauthorizes the account.
 */
using OpenAPI.Net;
using WELVORO.Core.Concurrency;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private async Task<IReadOnlyDictionary<string, long>> LoadCachedSymbolsAsync(CancellationToken ct)
    {
        var key = GetCredentialsFileName2();
        using (await SymbolLocks.AcquireAsync(key, ct))
        {
            using var fileLock = await CrossProcessFileLock.AcquireAsync(ResolveDefaultStatePath(), key, ct);

            // A cached copy is used only if it can be read and its timestamp is fresh; otherwise
            // symbols are fetched from the server.
            if (TryReadSymbolCache(out var cached, out var cachedAt) && IsCacheFresh(cachedAt))
            {
                SetSymbolCache(cached, cachedAt);
                return symbolIdsByName;
            }

            var fetched = await FetchSymbolsAsync(ct);
            var fetchedAt = DateTime.UtcNow;
            SetSymbolCache(fetched, fetchedAt);
            // The in-memory cache is set before the file write, so a failed write throws with
            // memory already updated.
            await WriteSymbolCacheAsync(fetched, fetchedAt, ct);
            return symbolIdsByName;
        }
    }

    private async Task HandleFaultAsync(Exception error, CancellationToken ct)
    {
        if (error is CTraderApiException cex)
        {
            logger?.LogWarning(Localization.StringTable.CachedString834(), cex.ErrorCode);
        }
        else
        {
            logger?.LogWarning(error, Localization.StringTable.CachedString835());
        }

        var accessToken = await RefreshAccessAsync(ct);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            logger?.LogError(Localization.StringTable.CachedString836());
            // A blank token ends recovery here, with the original fault kept as the inner
            // exception.
            throw new InvalidOperationException(Localization.StringTable.CachedString837(), error);
        }

        logger?.LogInformation(Localization.StringTable.CachedString838());
        // The token is stored before authorization, so it stays set even if authorization then
        // fails.
        configuration.AccessToken = accessToken;
        await AuthorizeAccountAsync(accessToken, ct);
    }

    /// <summary>Resubscribe to all previously subscribed symbols after reconnect.</summary>
    public async Task RecoverSubscriptionsAsync(CancellationToken ct = default)
    {
        (long, ProtoOATrendbarPeriod)[] snapshot;
        lock (spotEventLock)
        {
            trendbarCache.Clear();
            // Copying under the lock lets the awaited subscriptions run without holding it.
            snapshot = activeTrendbarSubscriptions.ToArray();
        }

        foreach (var (symbolId, period) in snapshot)
        {
            // A failure on one symbol is logged and the loop goes on; cancellation propagates only
            // when this token requested it.
            try
            {
                await SubscribeTrendbarCore(symbolId, period, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger?.LogWarning(ex, Localization.StringTable.CachedString839(), symbolId, period);
            }
        }

        if (snapshot.Length > 0)
        {
            // The logged count includes subscriptions that failed.
            logger?.LogInformation(Localization.StringTable.CachedString840(), snapshot.Length, configuration.AccountId);
        }
    }
}
