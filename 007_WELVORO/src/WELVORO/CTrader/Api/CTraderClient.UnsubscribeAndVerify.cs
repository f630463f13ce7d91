/*
 * Unsubscribes spot feeds for a set of symbols on the server, then clears every local cache keyed
 * by those symbols. It also offers a static check that opens a throwaway connection. Local state
 * is dropped only after the unsubscribe request returns, and each cache is cleared under its own
 * lock.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using WELVORO.Core.Models;
using WELVORO.CTrader.Configuration;
using App.Trading;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1031

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>Performs UnsubscribeSpots and drops subscription cache entries.</summary>
    public async Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds, CancellationToken cancellationToken = default)
    {
        // A null or repeated symbol list becomes distinct ids, and an empty result returns before
        // any network work.
        var ids = symbolIds?.Distinct().ToList() ?? [];
        if (ids.Count == 0)
            return;
        await RunAsync(cancellationToken);
        var req = new ProtoOAUnsubscribeSpotsReq
        {
            CtidTraderAccountId = configuration.AccountId
        };
        req.SymbolId.AddRange(ids);
        await SendAsync<ProtoOAUnsubscribeSpotsRes>(
            req, ProtoOAPayloadType.ProtoOaUnsubscribeSpotsReq, cancellationToken, 15, 3);

        // Reached only if the send did not throw, so a failed request leaves cached state
        // untouched.
        lock (subscriptionLock)
        {
            foreach (var id in ids)
            {
                activeSubscriptions.Remove(id);
                lastTrendbarTimes.Remove(id);
            }
        }

        lock (quotesLock)
        {
            foreach (var id in ids)
                latestQuotes.Remove(id);
        }

        lock (spotEventLock)
        {
            activeTrendbarSubscriptions.RemoveWhere(t => ids.Contains(t.Item1));

            // Keys are copied to a list first so that removing entries does not change the
            // collection being enumerated, and tuple keys match on their first item.
            var keys = trendbarCache.Keys.Where(k => ids.Contains(k.Item1)).ToList();
            foreach (var k in keys)
                trendbarCache.Remove(k);
        }

        logger?.LogInformation("UnsubscribeSpots: {N} symbols", ids.Count);
    }

    /// <summary>Opens a one-off connection with the given configuration and disposes it afterwards.</summary>
    public static async Task VerifyConnectionAsync(CTraderConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the client even when opening the connection throws.
        using var client = new CTraderClient(configuration, null, ConnectionSetup.CreateFactory(configuration), null, null, true);
        await client.OpenConnectionAsync(cancellationToken);
    }
}
