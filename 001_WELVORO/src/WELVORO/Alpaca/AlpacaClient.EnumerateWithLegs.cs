/*
 * Flattens a list of order snapshots and their nested legs into one lazy sequence, walking the
 * tree depth-first with each parent ahead of its legs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private static IEnumerable<OrderSnapshot> EnumerateWithLegs(IReadOnlyList<OrderSnapshot> orders)
    {
        // A null list gives an empty sequence, which also ends the recursion for orders whose Legs
        // is null.
        if (orders == null)
            yield break;
        foreach (OrderSnapshot order in orders)
        {
            // Each order is yielded before its legs, so an order A with legs B (which has leg C)
            // and D comes out as A, B, C, D.
            yield return order;
            foreach (OrderSnapshot leg in EnumerateWithLegs(order.Legs))
                yield return leg;
        }
    }
}
