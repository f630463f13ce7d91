/*
 * Reconciles the cached broker state with freshly fetched positions, open orders and deals during
 * a reconnect, under stateLock and then syncRoot. It rejects the snapshot if the stream
 * generation, reconnect flags or position or order revisions moved after the caller captured them.
 * It then rebuilds the deal cache and position protections and merges still-relevant tracked
 * orders. It returns positions sorted by symbol and orders sorted by submit time, and hands back
 * pending execution events through the out parameter.
 */
namespace WELVORO.Alpaca;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

using WELVORO.Core.LiveBroker;

using Orders;

public sealed partial class AlpacaClient
    : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource,
      IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource,
      ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities,
      ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
      ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private (IReadOnlyList<Position> OpenPositions, IReadOnlyList<OrderSnapshot> OpenOrders) BuildReconcileSnapshot(
        long generation,
        long expectedPositionRevision,
        long expectedOrderRevision,
        bool isFullSnapshot,
        IReadOnlyList<Position> positions,
        IReadOnlyList<OrderSnapshot> openOrders,
        IReadOnlyDictionary<long, DealExecution> deals,
        out IReadOnlyList<ExecutionOrderPair> executionEvents)
    {
        // Set first so the out parameter holds an empty list whenever the method exits without
        // reaching its return.
        executionEvents = Array.Empty<ExecutionOrderPair>();

        lock (stateLock)
        {
            // Throws unless a reconnect is in progress for this exact generation and
            // isAuthenticated matches the snapshot kind, e.g. a full snapshot needs
            // isAuthenticated true.
            if (!isReconnecting || streamGeneration != generation || isAuthenticated != isFullSnapshot)
            {
                throw new AlpacaApiException(
                    Resources.Messages.DL(),
                    default(HttpStatusCode?),
                    null);
            }

            // syncRoot is always taken inside stateLock here; taking them in the opposite order
            // elsewhere could deadlock.
            lock (syncRoot)
            {
                // The expected revisions were read before the fetch, so any mismatch means
                // positions or orders changed meanwhile and the snapshot is stale.
                if (positionRevision != expectedPositionRevision)
                    throw new AlpacaApiException(
                        Resources.Messages.Dl(),
                        default(HttpStatusCode?),
                        null);

                if (orderRevision != expectedOrderRevision)
                    throw new AlpacaApiException(
                        Resources.Messages.DM(),
                        default(HttpStatusCode?),
                        null);

                var resolvedOpenOrders = ResolveOrderLegs(openOrders);
                // The deal cache is replaced wholesale, not merged.
                dealsById.Clear();

                foreach (var (dealId, deal) in deals)
                    dealsById.Add(dealId, deal);

                // For crypto or a full snapshot, protections are rebuilt from scratch; otherwise
                // existing entries survive and only unseen symbols are added below.
                if (UseCrypto || isFullSnapshot)
                    orderProtections.Clear();

                foreach (var position in positions)
                {
                    var symbolId = ResolveSymbolId(position.Symbol);
                    // Shorts are stored as negative quantities, e.g. a short of 10 becomes -10.
                    var quantity = position.IsShort
                        ? -position.Quantity
                        : position.Quantity;

                    if (UseCrypto || isFullSnapshot || !orderProtections.ContainsKey(symbolId))
                    {
                        orderProtections[symbolId] =
                            new PositionSnapshot(quantity, position.AverageEntryPrice);
                    }
                }

                // checked makes a revision at long.MaxValue throw OverflowException instead of
                // wrapping to a negative value.
                positionRevision = checked(positionRevision + 1);

                if (isFullSnapshot)
                {
                    // Ids are copied with ToArray before removal because the dictionary cannot be
                    // modified while it is being enumerated.
                    var staleOrderIds = trackedOrders
                        .Where(pair => pair.Value.Snapshot != null)
                        .Select(pair => pair.Key)
                        .ToArray();

                    for (var offset = 0; offset < staleOrderIds.Length; offset++)
                        trackedOrders.Remove(staleOrderIds[offset]);
                }

                var pendingExecutionEvents = BuildExecutionEvents();
                var snapshotOrders = new List<OrderSnapshot>();
                // Shared across every ResolveOrderTree call; tracked orders whose id it contains
                // are skipped in the loop below.
                var handledOrderIds = new HashSet<long>();

                foreach (var order in resolvedOpenOrders)
                {
                    var resolvedOrder = ResolveOrderTree(order, handledOrderIds, null);

                    if (resolvedOrder != null)
                        snapshotOrders.Add(resolvedOrder);
                }

                if (!isFullSnapshot)
                {
                    // Orders with legs sort first, then by ascending id, so parents are resolved
                    // before standalone orders.
                    var trackedEntries = trackedOrders
                        .OrderByDescending(pair => pair.Value.Snapshot.Legs.Count > 0)
                        .ThenBy(pair => pair.Key)
                        .ToArray();

                    for (var offset = 0; offset < trackedEntries.Length; offset++)
                    {
                        var (orderId, trackedOrder) = trackedEntries[offset];

                        if (handledOrderIds.Contains(orderId))
                            continue;

                        // Orders last seen on another stream generation are dropped unless flagged
                        // to be preserved.
                        if (trackedOrder.LastStreamGeneration != generation &&
                            !trackedOrder.PreserveAcrossHealthyReconcile)
                        {
                            continue;
                        }

                        // Finished orders are left out, except open protection orders.
                        if (IsOrderFinished(trackedOrder.Snapshot) &&
                            !IsOpenProtectionOrder(trackedOrder.Snapshot))
                        {
                            continue;
                        }

                        var resolvedOrder = ResolveOrderTree(trackedOrder.Snapshot, handledOrderIds, null);

                        if (resolvedOrder != null)
                            snapshotOrders.Add(resolvedOrder);
                    }
                }

                orderRevision = checked(orderRevision + 1);
                // Clearing the flag makes a second full snapshot for the same generation fail the
                // check at the top.
                isAuthenticated = false;
                executionEvents = pendingExecutionEvents;
                hasPendingActions = pendingExecutionEvents.Count > 0;

                // Ordinal symbol order and submit time then ordinal order id keep the output order
                // deterministic.
                return (
                    orderProtections
                        .Select(pair => CreatePositionSnapshot(pair))
                        .OrderBy(position => position.Symbol, StringComparer.Ordinal)
                        .ToArray(),
                    snapshotOrders
                        .OrderBy(order => order.SubmittedAtUtc)
                        .ThenBy(order => order.AlpacaOrderId, StringComparer.Ordinal)
                        .ToArray());
            }
        }
    }
}
