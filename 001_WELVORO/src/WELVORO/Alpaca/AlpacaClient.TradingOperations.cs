/*
 * Trading operations of the Alpaca client: order submission, position reduction and protection
 * amendment, and the assembly of a recent-order list. Market and pending orders both run through
 * BrokerSubmissionGuard into PlaceOrderCoreAsync, and the guard's not-sent emitter is handed down.
 * Close and amend calls go to SubmitReduceOwnedPosition and SubmitAmendProtection. QueryDealsAsync
 * captures a state snapshot, fetches a 30-day order window, adds tracked orders the fetch missed,
 * then BuildRecentDeals rejects the result if the stream generation or revisions moved since the
 * snapshot. Both locked sections take stateLock before syncRoot.
 */
using AlpacaBrokerTruthText = Resources.Messages;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Contracts;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{

    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
    {
        // The bounds are re-applied inclusively on the returned deals, so the result can be
        // shorter than limit. With from=100 and to=200, a deal at 200 is kept and one at 201 is
        // dropped.
        var deals = await GetDealHistoryAsync(fromTimestamp, toTimestamp, limit, cancellationToken).ConfigureAwait(false);
        return deals
            .Where(deal => deal.ExecutionTimestamp >= fromTimestamp && deal.ExecutionTimestamp <= toTimestamp)
            .ToArray();
    }

    /// <summary>
    /// No limit or stop price is passed. Time in force is "gtc" only when enableExtendedHours is
    /// exactly true; null or false gives "day". The boolean after it is fixed false here, while the
    /// pending path passes the extended-hours flag.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        double? stopLoss = null,
        double? takeProfit = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
        => BrokerSubmissionGuard.RunAsync(emitNotSentRejection =>
            PlaceOrderCoreAsync(
                symbolId,
                ProtoOAOrderType.Market,
                side,
                volume,
                null,
                null,
                label,
                comment,
                stopLoss,
                takeProfit,
                enableExtendedHours == true ? "gtc" : "day",
                false,
                "client-order-id",
                enableExtendedHours,
                cancellationToken,
                dispatchNotSentRejectionEmitter: emitNotSentRejection),
            false);

    /// <summary>
    /// stopLoss and takeProfit come after cancellationToken, so callers must pass them by name.
    /// With enableExtendedHours=true this sends "gtc" and true; with null it sends "day" and false.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default,
        double? stopLoss = null,
        double? takeProfit = null)
        => BrokerSubmissionGuard.RunAsync(emitNotSentRejection =>
            PlaceOrderCoreAsync(
                symbolId,
                orderType,
                side,
                volume,
                limitPrice,
                stopPrice,
                label,
                comment,
                stopLoss,
                takeProfit,
                enableExtendedHours == true ? "gtc" : "day",
                enableExtendedHours == true,
                "client-order-id",
                enableExtendedHours,
                cancellationToken,
                dispatchNotSentRejectionEmitter: emitNotSentRejection),
            false);

    /// <summary>
    /// Only this overload forwards an expected side; the ClosePositionAsync overloads pass null for
    /// it.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionVolumeAsync(
        long positionId,
        long volume,
        ProtoOATradeSide expectedSide,
        bool? enableExtendedHours,
        CancellationToken cancellationToken = default)
        => SubmitReduceOwnedPosition(positionId, volume, enableExtendedHours, cancellationToken, expectedSide);

    /// <summary>
    /// A null volume is forwarded unchanged, and extended hours is left null.
    /// </summary>
    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume = null,
        CancellationToken cancellationToken = default)
        => SubmitReduceOwnedPosition(positionId, volume, null, cancellationToken, null);

    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume,
        bool? enableExtendedHours,
        CancellationToken cancellationToken = default)
        => SubmitReduceOwnedPosition(positionId, volume, enableExtendedHours, cancellationToken, null);

    /// <summary>
    /// The clear flags travel separately from the prices, so a null price alone does not ask for a
    /// removal.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default)
        => SubmitAmendProtection(positionId, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken);

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default)
    {
        // This client always throws here; no simulation state can be reset.
        throw new InvalidOperationException(AlpacaBrokerTruthText.UnsupportedSimulationReset());
    }

    private async Task<IReadOnlyList<OrderSnapshot>> QueryDealsAsync(
        CancellationToken cancellationToken,
        ProtectionMode? requestedPoll = null)
    {
        // Without a caller's snapshot, it is taken before the awaits below, so BuildRecentDeals
        // can detect state that changed while orders were being fetched.
        var poll = requestedPoll ?? GetStateSnapshot();
        // The window runs from the start of the UTC day 30 days back to the start of the next UTC
        // day. At 15:00 on day D it spans midnight D-30 to midnight D+1.
        var orders = await GetOrdersAsync(
                DateTimeOffset.UtcNow.AddDays(-30).Date,
                DateTimeOffset.UtcNow.Date.AddDays(1),
                MaximumOrderSnapshotHydration,
                cancellationToken)
            .ConfigureAwait(false);
        orders = await HydrateOrderSnapshotsAsync(orders, cancellationToken).ConfigureAwait(false);

        return BuildRecentDeals(orders, poll);
    }

    private async Task<IReadOnlyList<OrderSnapshot>> HydrateOrderSnapshotsAsync(
        IReadOnlyList<OrderSnapshot> orders,
        CancellationToken cancellationToken)
    {
        // Works on a copy so the caller's list is not changed.
        var result = orders.ToList();
        string[] trackedAlpacaOrderIds;
        // Ids are copied out under both locks because the GetOrderByIdAsync awaits below cannot
        // run inside a lock statement.
        lock (stateLock)
        {
            lock (syncRoot)
            {
                trackedAlpacaOrderIds = trackedOrders.Values
                    .Where(tracked => tracked.Snapshot is not null)
                    .Select(tracked => tracked.Snapshot.AlpacaOrderId)
                    .ToArray();
            }
        }

        foreach (var alpacaOrderId in trackedAlpacaOrderIds)
        {
            if (string.IsNullOrWhiteSpace(alpacaOrderId))
                continue;
            // Orders already returned by the window query are skipped by ordinal id match, so each
            // tracked id costs at most one exact fetch.
            if (result.Any(order => string.Equals(order.AlpacaOrderId, alpacaOrderId, StringComparison.Ordinal)))
                continue;
            // A null result adds nothing, and the parent is then not looked up either.
            var exact = await GetOrderByIdAsync(alpacaOrderId, cancellationToken).ConfigureAwait(false);
            if (exact is not null)
            {
                result.Add(exact);
                // The parent is fetched only when the child names one, orderIndex holds a record
                // for it, and it is not already in the result.
                if (!string.IsNullOrWhiteSpace(exact.ParentAlpacaOrderId)
                    && orderIndex.TryGetOrderByAlpacaId(exact.ParentAlpacaOrderId, out var parentReconcile)
                    && result.All(order => !string.Equals(
                        order.AlpacaOrderId,
                        exact.ParentAlpacaOrderId,
                        StringComparison.Ordinal)))
                {
                    var parentExact = await GetOrderByIdAsync(
                            exact.ParentAlpacaOrderId!,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (parentExact is not null)
                    {
                        result.Add(parentExact);
                    }
                    else
                    {
                        // When the exact parent fetch returns null, a snapshot built from the
                        // index record and the child stands in for it, so the child still has a
                        // parent entry.
                        result.Add(SynthesizeParentOrderSnapshotWhenExactSnapshotUnavailable(parentReconcile, exact));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Three sources are tried in order: the order's own parent id if IsNonProtectiveOrder accepts
    /// it, then the order's index record through ResolveParentOrder, then the record of the order
    /// it replaces.
    /// </summary>
    private bool TryGetOrderLinks(
        OrderSnapshot order,
        out string parentAlpacaOrderId,
        out long? linkedEntryOrderId)
    {
        parentAlpacaOrderId = string.Empty;
        linkedEntryOrderId = null;
        // The flag compares the trimmed order class case-insensitively with a resource value.
        // Because context goes by ref, later checks see any change an earlier one made.
        var context = new ClientFlagPair { IsRetryPending = string.Equals(
            order.OrderClass?.Trim(),
            Resources.Messages.CQ(),
            StringComparison.OrdinalIgnoreCase) };

        if (!string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId)
            && IsNonProtectiveOrder(order.ParentAlpacaOrderId, ref context))
        {
            parentAlpacaOrderId = order.ParentAlpacaOrderId;
            // On this path linkedEntryOrderId is set only when the order's own record holds a
            // positive value; otherwise it stays null.
            if (orderIndex.TryGetOrderByAlpacaId(order.AlpacaOrderId, out var ownRecord)
                && ownRecord.LinkedEntryOrderId is > 0)
            {
                linkedEntryOrderId = ownRecord.LinkedEntryOrderId;
            }
            return true;
        }

        if (orderIndex.TryGetOrderByAlpacaId(order.AlpacaOrderId, out var record)
            && ResolveParentOrder(record, out parentAlpacaOrderId, out linkedEntryOrderId, ref context))
        {
            return true;
        }

        // The replaced-order fallback goes back one step only, not along a chain of replacements.
        return !string.IsNullOrWhiteSpace(order.ReplacesAlpacaOrderId)
            && orderIndex.TryGetOrderByAlpacaId(order.ReplacesAlpacaOrderId, out var replacedRecord)
            && ResolveParentOrder(replacedRecord, out parentAlpacaOrderId, out linkedEntryOrderId, ref context);
    }

    private IReadOnlyList<OrderSnapshot> BuildRecentDeals(
        IReadOnlyList<OrderSnapshot> orders,
        ProtectionMode state)
    {
        // Once both passes are done, a larger result throws instead of being truncated.
        const int maxRecentOrders = 2000;

        lock (stateLock)
        {
            lock (syncRoot)
            {
                // If the stream generation or either revision differs from the snapshot, the
                // orders were fetched against stale state and the whole build is rejected.
                if (streamGeneration != state.StreamGeneration
                    || positionRevision != state.PositionRevision
                    || orderRevision != state.OrderRevision)
                {
                    throw new InvalidOperationException(Resources.Messages.dz());
                }

                // This set is shared across every ResolveOrderTree call, and a tracked order whose
                // id is in it after the first pass is not added again.
                var seenOrderIds = new HashSet<long>();
                var result = new List<OrderSnapshot>();
                foreach (var order in ResolveOrderLegs(orders))
                {
                    var resolved = ResolveOrderTree(order, seenOrderIds, state.StreamGeneration);
                    if (resolved != null)
                    {
                        result.Add(resolved);
                    }
                }

                // Descending on the bool puts tracked orders that have a snapshot first, and the
                // key order makes the pass deterministic.
                var tracked = trackedOrders
                    .OrderByDescending(pair => pair.Value.Snapshot is not null)
                    .ThenBy(pair => pair.Key)
                    .ToArray();
                foreach (var (orderId, trackedOrder) in tracked)
                {
                    if (seenOrderIds.Contains(orderId))
                        continue;
                    // Tracked orders from another stream generation are dropped unless they carry
                    // PreserveAcrossHealthyReconcile.
                    if (trackedOrder.LastStreamGeneration != state.StreamGeneration
                        && !trackedOrder.PreserveAcrossHealthyReconcile)
                        continue;
                    // Finished orders are dropped unless IsOpenProtectionOrder still holds for
                    // them.
                    if (IsOrderFinished(trackedOrder.Snapshot)
                        && !IsOpenProtectionOrder(trackedOrder.Snapshot))
                        continue;

                    var resolvedTracked = ResolveOrderTree(trackedOrder.Snapshot, seenOrderIds, state.StreamGeneration);
                    if (resolvedTracked != null)
                    {
                        // Tracked results are added through CloneWithLegs, not as the resolved
                        // object itself.
                        result.Add(CloneWithLegs(resolvedTracked));
                    }
                }

                if (result.Count > maxRecentOrders)
                {
                    throw new AlpacaApiException(
                        $"{Resources.Messages.EA()}{maxRecentOrders}{Resources.Messages.Ea()}",
                        null,
                        null);
                }

                // Orders are sorted by submit time, with an ordinal id tiebreak so equal
                // timestamps keep a stable order.
                return result
                    .OrderBy(order => order.SubmittedAtUtc)
                    .ThenBy(order => order.AlpacaOrderId, StringComparer.Ordinal)
                    .ToArray();
            }
        }
    }
}
