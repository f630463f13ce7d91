/*
 * Re-subscribes a session's upstream market data, one kind at a time. For each kind it snapshots
 * the symbols with a positive upstream reference count and zeroes every count under the session
 * lock. It then subscribes each snapshot entry again outside the lock and marks each success with
 * a count of one.
 */
using System.Linq;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task RestoreUpstreamSubscriptionsAsync(UpstreamSession session, CancellationToken cancellationToken)
    {
        foreach (RelayMarketDataKind kind in Enum.GetValues<RelayMarketDataKind>())
        {
            MarketDataState state = GetMarketDataState(session, kind);
            List<(long SymbolID, SymbolSubscription Subscription)> relayedSymbols;

            // Snapshot and reset share one lock so no other update can interleave between them;
            // the awaits below run outside it.
            lock (session.SyncRoot)
            {
                relayedSymbols = state.Symbols
                    .Where(x => x.Value.UpstreamRefs > 0)
                    .Select(x => (x.Key, x.Value.Subscription))
                    .ToList();

                foreach (SymbolState symbolState in state.Symbols.Values)
                {
                    // Every count is cleared, so symbols of unsupported kinds or with failed
                    // subscriptions stay at zero.
                    symbolState.UpstreamRefs = 0;
                }
            }

            if (relayedSymbols.Count == 0)
            {
                continue;
            }

            if (!SupportsMarketData(session.BrokerClient, kind))
            {
                _logger.LogWarning("{SessionKey} Market data kind {Kind} is not supported by the upstream broker; skipping {Count} symbols", session.Key, GetKind(kind), relayedSymbols.Count);
                continue;
            }

            foreach ((long symbolID, SymbolSubscription subscription) in relayedSymbols)
            {
                try
                {
                    await SubscribeUpstreamAsync(session.BrokerClient, kind, symbolID, subscription, cancellationToken);

                    lock (session.SyncRoot)
                    {
                        // The symbol may have been removed during the await, hence the lookup.
                        if (state.Symbols.TryGetValue(symbolID, out SymbolState symbolState))
                        {
                            // Any earlier count collapses to one; for example, three becomes one.
                            symbolState.UpstreamRefs = 1;
                        }
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "{Kind} {SymbolID} {SessionKey}", GetKind(kind), symbolID, session.Key);
                }
            }
        }
    }
}
