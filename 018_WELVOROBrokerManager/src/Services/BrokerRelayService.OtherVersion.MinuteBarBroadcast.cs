/*
 * Delivers live minute bars and market-data faults only to the leases that should receive them.
 * Each method waits on the connection's subscription gate, then locks SyncRoot, copies the
 * matching lease IDs into a list, and releases the gate. Only after that does it call
 * BroadcastEventAsync, so the send runs without holding either lock. For faults, the set of
 * recipients depends on the fault code and whether a symbol is present, ranging from one symbol's
 * minute-bar subscribers up to every lease on the connection.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core.Connections;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Queries;
using WELVORO.Core.Responses;
using Microsoft.Extensions.Primitives;
using CTraderHttpResponseException = WELVORO.CTrader.HttpResponseException;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task BroadcastLiveMinuteBarAsync(
        BrokerConnectionState state,
        LiveBrokerMinuteBar bar)
    {
        // The wait sits outside the try, so the finally releases the gate only once it has
        // actually been acquired.
        await state.SubscriptionOperationGate.WaitAsync();

        IReadOnlyList<string> leaseIds;

        try
        {
            lock (state.SyncRoot)
            {
                // The collection expression builds the list while the lock is held, so the later
                // broadcast works from a fixed copy. If no lease has minute bars for bar.SymbolId,
                // the list is empty and is still passed on.
                leaseIds =
                [
                    .. state.MinuteBarSubscriptionsByLease
                        .Where(pair =>
                            pair.Value.Contains(bar.SymbolId))
                        .Select(pair => pair.Key)
                ];
            }
        }
        finally
        {
            state.SubscriptionOperationGate.Release();
        }

        await BroadcastEventAsync(
            leaseIds,
            LiveBrokerEventNames.MinuteBar,
            bar);
    }

    /// <summary>
    /// Picks recipients for a fault and sends it with the same gate-then-lock snapshot pattern used
    /// for minute bars.
    /// </summary>
    private async Task BroadcastLiveMarketDataFaultAsync(
        BrokerConnectionState state,
        LiveBrokerMarketDataFault fault)
    {
        await state.SubscriptionOperationGate.WaitAsync();

        IReadOnlyList<string> leaseIds;

        try
        {
            lock (state.SyncRoot)
            {
                if (string.Equals(
                        fault.Code,
                        LiveBrokerMarketDataFaultCodes.ConnectionLost,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // ConnectionLost, matched ignoring case, goes to every lease on the
                    // connection, including leases with no subscriptions.
                    leaseIds = [.. state.LeaseIds];
                }
                else if (fault.Code == LiveBrokerMarketDataFaultCodes.MinuteBarsUnavailable
                         && fault.SymbolId is long minuteBarSymbolId)
                {
                    // Example: lease A has minute bars for symbol 5 and lease B has only depth for
                    // 5. A MinuteBarsUnavailable fault for 5 reaches A only. Without a SymbolId,
                    // this fault falls through to the final branch.
                    leaseIds =
                    [
                        .. state.MinuteBarSubscriptionsByLease
                            .Where(pair =>
                                pair.Value.Contains(minuteBarSymbolId))
                            .Select(pair => pair.Key)
                    ];
                }
                else if (fault.SymbolId is long providerSymbolId)
                {
                    // Any other fault carrying a symbol goes to leases subscribed to it in any of
                    // five ways. Minute-bar and symbol sets are checked with Contains, and the
                    // other three maps by key. Distinct means a lease with both minute bars and
                    // depth for symbol 5 gets one event, not two.
                    leaseIds =
                    [
                        .. state.MinuteBarSubscriptionsByLease
                            .Where(pair =>
                                pair.Value.Contains(providerSymbolId))
                            .Select(pair => pair.Key)
                            .Concat(state.SymbolSubscriptionsByLease
                                .Where(pair =>
                                    pair.Value.Contains(providerSymbolId))
                                .Select(pair => pair.Key))
                            .Concat(state.DepthSubscriptions.ByLease
                                .Where(pair =>
                                    pair.Value.ContainsKey(providerSymbolId))
                                .Select(pair => pair.Key))
                            .Concat(state.MarketByOrderSubscriptions.ByLease
                                .Where(pair =>
                                    pair.Value.ContainsKey(providerSymbolId))
                                .Select(pair => pair.Key))
                            .Concat(state.TradePrintSubscriptions.ByLease
                                .Where(pair =>
                                    pair.Value.ContainsKey(providerSymbolId))
                                .Select(pair => pair.Key))
                            .Distinct(StringComparer.Ordinal)
                    ];
                }
                else
                {
                    // A fault without a symbol goes to every lease that has at least one non-empty
                    // subscription of any kind.
                    leaseIds =
                    [
                        .. state.MinuteBarSubscriptionsByLease
                            .Where(pair => pair.Value.Count > 0)
                            .Select(pair => pair.Key)
                            .Concat(state.SymbolSubscriptionsByLease
                                .Where(pair => pair.Value.Count > 0)
                                .Select(pair => pair.Key))
                            .Concat(state.DepthSubscriptions.ByLease
                                .Where(pair => pair.Value.Count > 0)
                                .Select(pair => pair.Key))
                            .Concat(state.MarketByOrderSubscriptions.ByLease
                                .Where(pair => pair.Value.Count > 0)
                                .Select(pair => pair.Key))
                            .Concat(state.TradePrintSubscriptions.ByLease
                                .Where(pair => pair.Value.Count > 0)
                                .Select(pair => pair.Key))
                            .Distinct(StringComparer.Ordinal)
                    ];
                }
            }
        }
        finally
        {
            state.SubscriptionOperationGate.Release();
        }

        // By this point the gate has been released, so sending does not hold up subscription
        // changes waiting on it.
        await BroadcastEventAsync(
            leaseIds,
            LiveBrokerEventNames.MarketDataFault,
            fault);
    }
}
