/*
 * Resolves the symbol-name-to-id map by trying a fresh in-memory snapshot first, then a fresh
 * persisted cache, then a shared load task that concurrent callers join. symbolLoadGate guards
 * symbolIdsTask and the cache fields. A second helper keeps the first result of
 * GetAccountCurrencyCore in pendingAccessToken and returns it on later calls.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using Google.Protobuf;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    public async Task<IReadOnlyDictionary<string, long>> GetSymbolsAsync(CancellationToken cancellationToken = default, bool bypassCache = false)
    {
        await RunAsync(cancellationToken);

        // The field is read once so the freshness check and the returned dictionary refer to the
        // same snapshot.
        var snapshot = symbolIdsByName;
        if (!bypassCache && IsCacheFresh(lastSymbolRefreshUtc) && snapshot.Count > 0)
        {
            return snapshot;
        }

        if (!bypassCache)
        {
            // Callers that arrive during a load await the same task instead of starting another.
            var pending = symbolIdsTask;
            if (pending is not null)
            {
                return await pending.WaitAsync(cancellationToken);
            }
        }

        Task<IReadOnlyDictionary<string, long>> fetchTask;
        await symbolLoadGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate because another caller may have filled the cache while
            // this one waited.
            snapshot = symbolIdsByName;
            if (!bypassCache && IsCacheFresh(lastSymbolRefreshUtc) && snapshot.Count > 0)
            {
                return snapshot;
            }

            if (!bypassCache && TryReadSymbolCache(out var cachedSymbols, out var cachedAtUtc) && IsCacheFresh(cachedAtUtc))
            {
                SetSymbolCache(cachedSymbols, cachedAtUtc);
                return symbolIdsByName;
            }

            // A bypass always starts a new load and replaces symbolIdsTask. Loads get
            // CancellationToken.None, so one caller cancelling only stops its own wait.
            fetchTask = bypassCache
                ? LoadCachedSymbolsAsync(CancellationToken.None)
                : symbolIdsTask ??= LoadCachedSymbolsAsync(CancellationToken.None);
            symbolIdsTask = fetchTask;
        }
        finally
        {
            symbolLoadGate.Release();
        }

        try
        {
            return await fetchTask.WaitAsync(cancellationToken);
        }
        finally
        {
            // No token is used here, so the cleanup still runs after cancellation. ReferenceEquals
            // keeps a newer load that replaced this one.
            await symbolLoadGate.WaitAsync(CancellationToken.None);
            try
            {
                if (ReferenceEquals(symbolIdsTask, fetchTask))
                {
                    symbolIdsTask = null;
                }
            }
            finally
            {
                symbolLoadGate.Release();
            }
        }
    }

    private async Task<string> TryGetPersistedAccessTokenRefreshAsync(CancellationToken cancellationToken)
    {
        // A non-null value short-circuits, so the core call runs only while nothing is stored.
        var cached = Volatile.Read(ref pendingAccessToken);
        if (cached is not null)
            return cached;

        var persisted = await GetAccountCurrencyCore(cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref pendingAccessToken, persisted);
        return persisted;
    }
}
