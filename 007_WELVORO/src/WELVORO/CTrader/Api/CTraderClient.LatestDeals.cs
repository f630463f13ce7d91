/*
 * Adds account queries to the cTrader client: the newest deals in a time range, the symbol
 * category list, and one full symbol by id. The two symbol methods call RunAsync before building a
 * request for the configured account and sending it through SendAsync. Symbol lookups share
 * symbolCache and symbolLocks, so concurrent callers asking for the same id wait on one semaphore
 * and reuse the cached result.
 */
using System.Collections.Concurrent;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// Returns up to <paramref name="count"/> deals from the given range, newest execution first.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOADeal>> GetLatestDealsAsync(
        long fromTimestamp,
        long toTimestamp,
        int count,
        CancellationToken cancellationToken = default)
    {
        // Rejects zero and negative counts before any request is sent.
        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(StringTable.CachedString783(), count, StringTable.CachedString794());
        }

        var deals = await GetDealsAsync(fromTimestamp, toTimestamp, 1000, count, cancellationToken);

        // Ties on execution time are broken by the larger DealId, and Take caps the result at
        // count however many deals come back.
        return deals
            .OrderByDescending(deal => deal.ExecutionTimestamp)
            .ThenByDescending(deal => deal.DealId)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Lists the symbol categories of the configured account.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOASymbolCategory>> GetSymbolCategoriesAsync(CancellationToken cancellationToken = default)
    {
        await RunAsync(cancellationToken);

        var request = new ProtoOASymbolCategoryListReq
        {
            CtidTraderAccountId = configuration.AccountId
        };

        var response = await SendAsync<ProtoOASymbolCategoryListRes>(
            request,
            ProtoOAPayloadType.ProtoOaSymbolCategoryReq,
            cancellationToken,
            15,
            3);

        return response.SymbolCategory.ToList();
    }

    /// <summary>
    /// Loads one full symbol. Requests for the same symbol are serialized by a per-symbol lock,
    /// and a failed request falls back to the cached copy unless the cache is skipped.
    /// </summary>
    public async Task<ProtoOASymbol?> GetSymbolByIdAsync(
        long symbolId,
        bool skipCache = false,
        CancellationToken cancellationToken = default)
    {
        await RunAsync(cancellationToken);

        // Fast path that returns a cached symbol without touching the per-symbol lock.
        if (!skipCache && TryGetCachedSymbol(symbolId, out var symbol))
        {
            return symbol;
        }

        var gate = symbolLocks.GetOrAdd(symbolId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);

        try
        {
            // Checked again after the wait, because a caller that held the gate first may have
            // filled the cache in the meantime.
            if (!skipCache && TryGetCachedSymbol(symbolId, out symbol))
            {
                return symbol;
            }

            // The version is read before sending, so the stored entry is tagged with the cache
            // version from when the request started.
            var version = Interlocked.Read(ref cacheVersion);

            var request = new ProtoOASymbolByIdReq
            {
                CtidTraderAccountId = configuration.AccountId
            };
            request.SymbolId.Add(symbolId);

            ProtoOASymbolByIdRes response;
            try
            {
                response = await SendAsync<ProtoOASymbolByIdRes>(
                    request,
                    ProtoOAPayloadType.ProtoOaSymbolByIdReq,
                    cancellationToken,
                    15,
                    3);
            }
            catch (Exception exception) when (!skipCache
                && !cancellationToken.IsCancellationRequested
                && symbolCache.TryGetValue(symbolId, out var stale))
            {
                logger?.LogWarning(exception, StringTable.CachedString795(), symbolId);
                return stale.Item1;
            }

            // An empty symbol list leaves the cache untouched and ends with null.
            if (response.Symbol.Count > 0)
            {
                var fetched = response.Symbol[0];
                symbolCache[symbolId] = (fetched, version);
                return fetched;
            }
        }
        finally
        {
            // Released in finally so a failed or cancelled request does not block later callers
            // for this symbol.
            gate.Release();
        }

        return null;
    }
}
