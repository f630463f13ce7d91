/*
 * Keeps pending order-book depth snapshots moving to subscribers, and provides the
 * symbol-to-ticker maps, position and order lookups and parent-order resolution used elsewhere in
 * the client. DispatchDepthSnapshots drains the shared latestDepthBySymbol map and checks each
 * entry against depthSnapshots under depthLock before raising the depth event. If more entries
 * arrive while it runs, it schedules another flush. Order helpers walk leg trees and work out
 * which parent order a protective order belongs to, using orderIndex.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Each queued entry is claimed with TryRemove, so it is delivered at most once. It is skipped
    /// if the client is disposed, the symbol is no longer subscribed, or the snapshot is stale.
    /// </summary>
    private void DispatchDepthSnapshots(object? state)
    {
        try
        {
            foreach (var symbolId in latestDepthBySymbol.Keys)
            {
                if (!latestDepthBySymbol.TryRemove(symbolId, out var snapshot))
                    continue;

                if (isDisposed)
                    continue;

                if (!depthSubscriptions.ContainsKey(symbolId))
                    continue;

                lock (depthLock)
                {
                    // A snapshot whose sequence no longer matches the current one for its symbol
                    // is dropped. For example, if the pending snapshot is sequence 7 and
                    // depthSnapshots already holds 8, nothing is raised for 7.
                    if (!depthSnapshots.TryGetValue(symbolId, out var currentSnapshot)
                        || currentSnapshot.Sequence != snapshot.Sequence)
                    {
                        continue;
                    }
                }

                // A null handler field yields an empty list. Handlers added during the loop get
                // the next snapshot.
                var subscribers = depthUpdatedHandlers?.GetInvocationList() ?? Array.Empty<Delegate>();
                for (var subscriber = 0; subscriber < subscribers.Length; subscriber++)
                {
                    var depthUpdated = (EventHandler<DepthSnapshot>)subscribers[subscriber];
                    // Each handler gets its own try, so one handler that throws is logged and the
                    // rest still run.
                    try
                    {
                        depthUpdated(this, snapshot);
                    }
                    catch (Exception exception)
                    {
                        logger?.LogError(exception, Resources.Messages.Ex());
                    }
                }
            }
        }
        finally
        {
            // This runs even when the loop throws. If entries were queued during dispatch, another
            // flush is scheduled so they are not left waiting.
            Interlocked.Exchange(ref consecutiveFailures, 0);
            if (!latestDepthBySymbol.IsEmpty)
                ScheduleDepthFlush();
        }
    }

    private bool NeedsTickerRegistration(SymbolEntry entry) => !SymbolNamesById.ContainsKey(entry.SymbolId);

    /// <summary>
    /// TryAdd keeps the first ticker stored for an id and returns false when the id is already
    /// present.
    /// </summary>
    private bool RegisterTicker(SymbolEntry entry) => SymbolNamesById.TryAdd(entry.SymbolId, entry.Symbol.Ticker);

    private bool NeedsQuoteRegistration(SymbolEntry entry) => !OwnedSymbolNamesById.ContainsKey(entry.SymbolId);

    private bool RegisterQuoteTicker(SymbolEntry entry) => OwnedSymbolNamesById.TryAdd(entry.SymbolId, entry.Symbol.Ticker);

    /// <summary>
    /// Caps the interval at ten seconds: 30 s becomes 10 s, and 4 s is returned unchanged.
    /// </summary>
    internal static TimeSpan CapTimeout(TimeSpan timeInterval) =>
        timeInterval > TimeSpan.FromSeconds(10) ? TimeSpan.FromSeconds(10) : timeInterval;

    private long ResolveSymbolId(Position position) => ResolveSymbolId(position.Symbol);

    private long GetOrderSymbolId(OrderSnapshot order) => HashOrderId(order.AlpacaOrderId);

    private Task StreamMinuteBars() => RunBackgroundAsync(connectCancellation.Token);

    /// <summary>
    /// The sign of the net quantity sets the side. A net of -5 gives quantity 5 with the short flag
    /// true.
    /// </summary>
    private Position CreatePositionSnapshot(KeyValuePair<long, PositionSnapshot> entry) =>
        new Position(
            GetPositionSymbol(entry.Key).Symbol.Ticker,
            Math.Abs(entry.Value.NetQuantity),
            entry.Value.AverageEntryPrice,
            entry.Value.NetQuantity < 0m,
            null);

    private Task StreamLatestQuotes() => StopWorkerAsync(connectionCts.Token);

    /// <summary>
    /// Both conditions must hold: the id maps to a ticker, and that ticker is in the active set.
    /// </summary>
    private bool HasActiveTicker(long symbolId) =>
        SymbolNamesById.TryGetValue(symbolId, out var ticker) && activeTickers.Contains(ticker);

    private bool HasQuoteTicker(long symbolId) =>
        OwnedSymbolNamesById.TryGetValue(symbolId, out var ticker) && barSymbols.Contains(ticker);

    private LiveBrokerMarketDataFault GetMarketDataFault(long symbolId) => marketDataFaults[symbolId];

    private string GetSymbolTicker(long symbolId) => GetPositionSymbol(symbolId).Symbol.Ticker;

    private string GetSymbolTickerName(long symbolId) => GetPositionSymbol(symbolId).Symbol.Ticker;

    private bool RegisterOrderTicker(OrderSnapshot order) => IsCryptoSymbol(order.Symbol);

    /// <summary>
    /// Walks the leg tree depth-first and records the id of the root and of every nested leg in
    /// SeenKeys.
    /// </summary>
    private static void CollectOrderIds(OrderSnapshot order, ref OrderIdCollector collector)
    {
        collector.SeenKeys.Add(order.AlpacaOrderId);
        if (order.Legs == null)
            return;

        foreach (var leg in order.Legs)
            CollectOrderIds(leg, ref collector);
    }

    private bool IsNonProtectiveOrder(string alpacaOrderId, ref ClientFlagPair context)
    {
        // An id that is not in orderIndex is treated as non-protective.
        if (orderIndex.TryGetOrderByAlpacaId(alpacaOrderId, out var order))
            return !order.IsProtectiveOrder;
        return true;
    }

    private bool ResolveParentOrder(OrderRecord order, out string parentAlpacaOrderId, out long? linkedEntryOrderId, ref ClientFlagPair context)
    {
        // Only positive linked ids count, so 0 or a negative value becomes null.
        linkedEntryOrderId = order.LinkedEntryOrderId is > 0L ? order.LinkedEntryOrderId : null;

        // The order's own parent id comes first, but only when that parent is not itself a
        // protective order.
        if (!string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId)
            && IsNonProtectiveOrder(order.ParentAlpacaOrderId, ref context))
        {
            parentAlpacaOrderId = order.ParentAlpacaOrderId;
            return true;
        }

        // The linked entry order's id is used only when a retry is pending and the entry has a
        // non-blank id. Otherwise the out value is empty and the result is false.
        if (context.IsRetryPending
            && linkedEntryOrderId.HasValue
            && orderIndex.TryGetEntry(linkedEntryOrderId.Value, out var entry)
            && !string.IsNullOrWhiteSpace(entry.EntryAlpacaOrderId))
        {
            parentAlpacaOrderId = entry.EntryAlpacaOrderId;
            return true;
        }

        parentAlpacaOrderId = string.Empty;
        return false;
    }

    /// <summary>
    /// SortedDictionary keeps price levels in ascending order for both sides.
    /// </summary>
    private sealed class DepthBook
    {
        public SortedDictionary<decimal, long> Bids { get; } = new();
        public SortedDictionary<decimal, long> Asks { get; } = new();
        public long Timestamp { get; set; }
    }

    private readonly record struct ApiResponse(
        HttpStatusCode StatusCode,
        bool IsSuccess,
        string Payload);

    private readonly partial record struct SymbolEntry(
        long SymbolId,
        Symbol Symbol,
        ProtoOASymbol SymbolDetails);
}
