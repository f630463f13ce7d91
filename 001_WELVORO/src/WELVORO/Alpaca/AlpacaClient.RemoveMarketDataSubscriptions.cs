/*
 * Removes accounts' entries from OwnedSymbolNamesById and passes the removed account ids to
 * RemoveSymbols, with unsubscribeGate letting one removal run at a time. When heartbeatLoopTask is
 * set, it first calls StartAsync, then calls ResubscribeAsync if HasMarketDataSubscriptions is
 * false. Any failure other than WebSocketCanceledException puts the removed entries back, calls
 * StopAsync and rethrows.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    public async Task RemoveMarketDataSubscriptionsAsync(
        IEnumerable<long> accountIds,
        CancellationToken cancellationToken = default
    )
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        // Non-positive ids are dropped and duplicates merged, so {3, 3, 0} becomes {3}; an empty
        // result returns before waiting on the gate.
        var targetAccounts = accountIds.Where(id => id > 0).Distinct().ToArray();
        if (targetAccounts.Length == 0)
        {
            return;
        }
        await unsubscribeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<KeyValuePair<long, string>> snapshots = [];
            foreach (long accountId in targetAccounts)
            {
                // Only accounts that had an entry are captured, and the symbol is kept so a
                // failure can restore it.
                if (OwnedSymbolNamesById.TryRemove(accountId, out var symbol))
                {
                    snapshots.Add(new KeyValuePair<long, string>(accountId, symbol));
                }
            }
            if (heartbeatLoopTask is null)
            {
                RemoveSymbols(Array.Empty<long>(), snapshots.Select(snapshot => snapshot.Key));
                return;
            }
            try
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
                if (!HasMarketDataSubscriptions)
                {
                    await ResubscribeAsync().ConfigureAwait(false);
                }
                RemoveSymbols(Array.Empty<long>(), snapshots.Select(snapshot => snapshot.Key));
            }
            catch (WebSocketCanceledException)
            {
                if (!HasMarketDataSubscriptions)
                {
                    await ResubscribeAsync().ConfigureAwait(false);
                }
                RemoveSymbols(Array.Empty<long>(), snapshots.Select(snapshot => snapshot.Key));
            }
            catch (Exception)
            {
                // TryAdd keeps any entry added for that id in the meantime rather than overwriting
                // it.
                foreach (var snapshot in snapshots)
                {
                    OwnedSymbolNamesById.TryAdd(snapshot.Key, snapshot.Value);
                }
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            unsubscribeGate.Release();
        }
    }
}
