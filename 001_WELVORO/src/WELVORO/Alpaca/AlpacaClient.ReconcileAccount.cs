/*
 * Rebuilds the account's broker state into a single reconcile response. It gathers sync state,
 * positions, deals and orders, and folds them into one snapshot. Execution events derived from
 * that snapshot are replayed to pending waiters. Legs are then merged, and outside crypto mode the
 * order index is reloaded and protections restored.
 */
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : IDisposable,
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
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
    public async Task<ProtoOAReconcileRes> ReconcileAccountAsync(CancellationToken cancellationToken)
    {
        await RunReceiveLoopAsync(cancellationToken).ConfigureAwait(false);
        if (UseCrypto)
            await RunBackgroundAsync(cancellationToken).ConfigureAwait(false);
        (long account, long since, long until, bool includeOvernight) = GetSyncState();
        var (positions, dealById) = await LoadSnapshotAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<OrderSnapshot> orders = await QueryDealsAsync(cancellationToken, null).ConfigureAwait(false);
        // Item1 holds the reconciled positions and Item2 the orders; the execution events come
        // back through the out parameter for replay below.
        var materialized = BuildReconcileSnapshot(
            account,
            since,
            until,
            includeOvernight,
            positions,
            orders,
            dealById,
            out var executionEvents);
        try
        {
            foreach (var item in executionEvents)
            {
                // Each event's execution is queued before the waiter for its order is completed.
                QueueExecutionLocked(item.Execution);
                CompleteOrderWaiter(item.Order);
            }
        }
        finally
        {
            // Being in finally, the pending flag is cleared and the refresh signal renewed even if
            // replaying an event throws.
            lock (stateLock)
            {
                hasPendingActions = false;
                RenewRefreshSignal();
            }
        }
        MergeLegs(materialized.Item1, materialized.Item2);
        // Reloading the order index, cancelling orders and restoring protections run only when
        // UseCrypto is false.
        if (!UseCrypto)
        {
            orderIndex.Load();
            CancelOrders(materialized.Item2);
            await RestoreProtectionsAfterCloseAsync(null, cancellationToken).ConfigureAwait(false);
        }
        ProtoOAReconcileRes response = new();
        response.Position.AddRange(materialized.Item1.Select(position => ToProtoOAPosition(position)));
        // Rejected orders are dropped before de-duplication, so ids "ab1" and "AB1" yield one
        // order, the first one kept.
        response.Order.AddRange(materialized.Item2
            .Where(order => order.OrderStatus != ProtoOAOrderStatus.OrderStatusRejected)
            .DistinctBy(order => order.AlpacaOrderId, StringComparer.OrdinalIgnoreCase)
            .Select(order => ToProtoOAOrder(order)));
        return response;
    }
}
