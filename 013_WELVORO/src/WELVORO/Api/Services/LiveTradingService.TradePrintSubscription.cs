/*
 * Subscribes a session's trade-print stream to a symbol, lists the session's strategy run ids,
 * checks a pending order against broker-owned exit orders, and builds a position snapshot from a
 * broker reconcile. The subscribed-symbol set is read and written under the session's market data
 * gate, but the broker call runs with no lock held. The exit check first prunes the session's
 * owned exit orders using the broker probe, then compares the order's remaining quantity with the
 * volume the engine has filled. The snapshot keeps only broker positions and orders whose label
 * matches the session id.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static async Task SubscribeTradePrintsAsync(
        LiveSessionEntry session,
        long symbolId,
        CancellationToken cancellationToken
    )
    {
        object gate = session.MarketDataProcessingGate;
        MarketDataSubscription? subscription = session.TradeCandles;
        // A non-positive symbol id, or a session with no trade-candle subscription, makes the call
        // do nothing.
        if (symbolId <= 0L || subscription is null)
        {
            return;
        }
        // The lock is released before the broker call is awaited, so no lock is held across the
        // await.
        lock (gate)
        {
            if (subscription.SubscribedSymbolIds.Contains(symbolId))
            {
                return;
            }
        }
        await subscription.Stream
            .SubscribeTradePrintsAsync(symbolId, cancellationToken)
            .ConfigureAwait(false);
        gate = session.MarketDataProcessingGate;
        lock (gate)
        {
            // The id is recorded only after the subscribe call completes; if that call throws, the
            // id stays unrecorded and a later call tries again.
            subscription.SubscribedSymbolIds.Add(symbolId);
        }
    }

    private static IEnumerable<string> EnumerateStrategyRunIds(LiveSessionEntry session)
    {
        // Ordinal comparison means equal current and previous ids are yielded once, and blank ids
        // are skipped, so the sequence has zero, one or two items.
        HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(session.StrategyRunId) && seenIds.Add(session.StrategyRunId))
        {
            yield return session.StrategyRunId;
        }
        if (!string.IsNullOrWhiteSpace(session.PreviousStrategyRunId) && seenIds.Add(session.PreviousStrategyRunId))
        {
            yield return session.PreviousStrategyRunId;
        }
    }

    private async Task<bool> TryCloseOwnedExitOrdersAsync(
        LiveSessionEntry session,
        Order order,
        CancellationToken cancellationToken
    )
    {
        try
        {
            if (
                LiveBrokerCapabilities.TryGet<ILiveBrokerOwnedExitOrderProbe>(
                    session.BrokerClient,
                    out ILiveBrokerOwnedExitOrderProbe?
                        probe
                )
            )
            {
                // The exit for a buy has sign -1 and for a sell +1, matched against the first item
                // stored with each owned exit order.
                int exitSign = order.Direction == OrderDirection.Buy ? -1 : 1;
                long[] candidateOrderIds = session.OwnedExitOrders
                    .Where(entry => entry.Value.Item1 == exitSign)
                    .Select(entry => entry.Key)
                    .ToArray();
                if (candidateOrderIds.Length > 0)
                {
                    IReadOnlyCollection<long> foundOrderIds = await probe
                        .FindOwnExitOrdersAsync(
                            session.BrokerSymbolId,
                            candidateOrderIds,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                    // Each id the probe reports is dropped from the session's owned exit orders.
                    foreach (long orderId in foundOrderIds)
                    {
                        session.OwnedExitOrders.TryRemove(orderId, out _);
                    }
                }
            }
            // When an exit is already covered, the method returns false before the engine is
            // consulted.
            if (IsExitAlreadyCovered(session, session.BrokerSymbolId, order.Direction == OrderDirection.Buy))
            {
                return false;
            }
            object engineGate = session.EngineGate;
            decimal filledVolume;
            // Filled volume is read under the engine gate, and a session without an engine returns
            // false.
            lock (engineGate)
            {
                BacktestEngine? engine = session.Engine;
                if (engine is null)
                {
                    return false;
                }
                filledVolume = GetFilledVolume(session, engine, GetEngineSymbol(session), order.Direction);
            }
            // For example, remaining 2 with filled 3 returns false, while filled 0 or remaining 5
            // logs a shortfall and returns true.
            if (filledVolume > 0m && order.RemainingQuantity <= filledVolume)
            {
                return false;
            }
            Logger.LogWarning(Messages.ErrorText.ExitOrderCoverageShortfall(), session.Id, order.Direction, session.Symbol, order.RemainingQuantity, filledVolume);
            return true;
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // Any failure other than cancellation is logged and gives false, while cancellation
            // propagates to the caller.
            Logger.LogWarning(exception, Messages.ErrorText.ExitOrderProbeFailed(), session.Id);
        }
        return false;
    }

    private static async Task<AccountPositionSnapshot> ReconcileSnapshotAsync(
        LiveSessionEntry session,
        long symbolId,
        ILiveBrokerClient brokerClient,
        CancellationToken cancellationToken,
        LiveBrokerQuantityContract quantityContract
    )
    {
        ProtoOAReconcileRes reconcile = await brokerClient.ReconcileAsync(cancellationToken).ConfigureAwait(false);
        // Broker items belong to this session when their label equals the session id, ignoring
        // case.
        List<ProtoOAPosition> positions = reconcile.Position
            .Where(position => string.Equals(position.TradeData?.Label, session.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        List<ProtoOAOrder> orders = reconcile.Order
            .Where(brokerOrder => string.Equals(brokerOrder.TradeData?.Label, session.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Orders that are filled, cancelled, rejected or expired are left out of the open count,
        // but they stay in the full order list passed on.
        List<ProtoOAOrder> openOrders = orders
            .Where(brokerOrder =>
                brokerOrder.OrderStatus is not (ProtoOAOrderStatus.OrderStatusFilled or
                    ProtoOAOrderStatus.OrderStatusCancelled or
                    ProtoOAOrderStatus.OrderStatusRejected or
                    ProtoOAOrderStatus.OrderStatusExpired)
            )
            .ToList();
        (decimal pendingVolume, IReadOnlyList<long> trackedIds) = GetPositionSummary(session);
        // Only tracked ids equal to this symbol count, so ids [5, 5, 9] with symbol 5 give 2.
        int pendingCount = trackedIds.Count(id => id == symbolId);
        // The order count adds broker open orders to tracked pending ones, for example 2 open plus
        // 2 tracked gives 4.
        return new AccountPositionSnapshot(
            pendingVolume,
            openOrders.Count + pendingCount,
            openOrders,
            SumPositionQuantity(positions, quantityContract),
            positions,
            orders
        );
    }
}
