/*
 * Subscribes a set of symbol ids to spot data: it connects market data, drops duplicate ids,
 * checks every id, resolves each contract, records each id in spotSubscriptions, then subscribes
 * positions and connects market data again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Interactive Brokers Client Portal Web API connection boundary for the Broker subsystem.
/// </summary>
public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await ConnectMarketDataAsync(cancellationToken);

        // Duplicates are removed first, so {5, 5, 7} yields two ids, and each contract is fetched
        // and recorded once.
        long[] ids = symbolIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            // An empty set returns after market data is already connected, with nothing recorded
            // or subscribed.
            return;
        }

        // A rejected id throws before any contract lookup or write, so one bad id leaves no
        // partial subscription.
        if (ids.Any(DelegateCache.Instance.IsNonPositive))
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.oX(), Resources.Messages.ox());
        }

        // Contracts are awaited one at a time before any id is recorded, so a failed lookup leaves
        // every id unrecorded.
        foreach (long id in ids)
        {
            await GetContractAsync(id, cancellationToken);
        }

        foreach (long id in ids)
        {
            spotSubscriptions[id] = 0;
        }

        // Positions are subscribed only after every id is recorded, using the deduplicated array.
        await SubscribePositionsAsync(ids, cancellationToken);
        await ConnectMarketDataAsync(cancellationToken);
    }

}
