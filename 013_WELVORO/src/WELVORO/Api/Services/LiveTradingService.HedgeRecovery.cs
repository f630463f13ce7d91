/*
 * Reconciles a live session's local engine state with broker data. ReportHedgeClose drops a hedge
 * position from the engine and the session's trade bookkeeping, then records an audit event when a
 * strategy run is bound. RecoverPositions rebuilds one net engine position from the broker
 * positions, but only when the engine is flat, the session is not broker-authoritative and it does
 * not use hedging accounting. CancelStalePendingOrders holds the session's engine gate while it
 * walks the broker-to-local pending order map. It cancels local orders whose broker counterpart
 * has left the open list and either qualifies directly or ended in a terminal, unfilled status.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

using ProtoOAOrder = global::OpenAPI.Net.ProtoOAOrder;
using ProtoOAOrderStatus = global::OpenAPI.Net.ProtoOAOrderStatus;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void ReportHedgeClose(LiveSessionEntry session, HedgePosition position, DateTime utcNow, long? exitDealId, string reason)
    {
        // Stays null when there is no entry order id or no tracked order for it, so the broker ids
        // and label in the audit event are then null.
        TrackedOrder? trackedOrder = null;
        // A missing engine throws here, while the other methods in this file simply return.
        if (session.Engine is not { } engine)
            throw new InvalidOperationException($"FinalizeExitAndSync: No backtest engine bound for run '{session.Symbol}'.");

        var discarded = engine.Orders.DiscardHedgePositionStateFromBrokerSnapshot(position.Id, utcNow);
        // A null result means the engine discarded nothing, so session bookkeeping and the audit
        // are skipped.
        if (discarded == null)
            return;

        // Priority is decremented only when the trade was actually removed from OpenTrades and the
        // counter is above zero.
        if (session.OpenTrades.TryRemove(discarded.Id, out _) && Volatile.Read(ref session.Priority) > 0)
            Interlocked.Decrement(ref session.Priority);
        session.TrackedTradeIds.TryRemove(discarded.Id, out _);

        // Without a strategy run id the bookkeeping above still happens, but no audit event is
        // written.
        if (string.IsNullOrWhiteSpace(session.StrategyRunId))
            return;

        if (position.EntryOrderId > 0 && session.TrackedOrders.TryGetValue(position.EntryOrderId, out var tracked))
            trackedOrder = tracked;

        // Quantity is converted from native units to lots, and the extended JSON carries the
        // caller's reason.
        RecordTradeAuditEvent(
            session,
            session.StrategyRunId,
            session.Id,
            session.PortfolioId,
            "CTRADER_SYNTHETIC_EXIT_DISMISSED",
            utcNow,
            discarded.Symbol.ToProviderSymbol().ToString(),
            discarded.Direction.ToString(),
            discarded.Id,
            discarded.EntryOrderId,
            trackedOrder?.CTraderOrderId,
            exitDealId,
            trackedOrder?.CTraderTradeId,
            trackedOrder?.BrokerLabel,
            GetQuantityContract(session).ConvertNativeToLots(discarded.Quantity),
            null,
            discarded.EntryPrice,
            null,
            null,
            null,
            null,
            ResolveRunStrategyIdentity(session),
            null,
            CreateLiveTradingOrderExtendedJson(new Dictionary<string, object>
            {
                ["reason"] = reason,
                ["reconciledFinalizeBinding"] = true,
            }),
            null);
    }

    private void RecoverPositions(LiveSessionEntry session, Symbol symbol)
    {
        if (session.Engine == null)
            return;
        if (IsBrokerAuthoritative(session))
            return;

        var positions = session.Engine.Positions;
        // Hedging sessions are skipped because the code below merges every broker position into a
        // single net engine position.
        if (GetPositionAccountingMode(session) == PositionAccountingMode.Hedging)
            return;

        var engineSymbol = GetEngineSymbol(session);
        // Only a flat engine position is filled, so existing local state is never overwritten.
        if (!positions.GetPosition(engineSymbol).IsFlat)
            return;

        var brokerPositions = GetRecoverableBrokerPositions(session, symbol);
        if (brokerPositions.Count == 0)
            return;

        // Blank labels are ignored and labels compare case-insensitively, so "A" and "a" count as
        // one label.
        var labels = brokerPositions
            .Select(p => p.Label)
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (labels.Count > 1)
        {
            Logger.LogWarning(
                "Skipping position recovery for session {SessionId} on {Symbol}: broker positions {PositionIds} carry conflicting labels.",
                session.Id,
                symbol,
                string.Join(", ", brokerPositions.Select(p => p.PositionId)));
            return;
        }

        var contract = GetQuantityContract(session);
        // Quantity is summed in native units, while volume below stays in lots to weight the
        // price.
        var quantity = brokerPositions.Sum(p => contract.ConvertLotsToNative(p.Volume));
        if (quantity == decimal.Zero)
            return;

        var volume = brokerPositions.Sum(p => p.Volume);
        if (volume <= decimal.Zero)
            return;

        // Volume-weighted entry price. For example, 1 lot at 100 and 3 lots at 104 give (100 +
        // 312) / 4 = 103.
        var averagePrice = brokerPositions.Sum(p => p.EntryPrice * p.Volume) / volume;
        var openedAt = brokerPositions.Min(p => p.OpenedAt);

        session.Engine.InjectRecoveredPosition(engineSymbol, quantity, averagePrice, openedAt);
        session.IsRecoveredSession = true;
        // Max keeps the largest count seen across repeated recoveries.
        session.RecoveredPositionCount = Math.Max(session.RecoveredPositionCount, brokerPositions.Count);

        Logger.LogWarning(
            "Recovered broker position for session {SessionId} on {Symbol}: quantity {Quantity} {QuantityUnit} from positions {PositionIds}.",
            session.Id,
            symbol,
            quantity,
            contract.QuantityUnit,
            string.Join(", ", brokerPositions.Select(p => p.PositionId)));
    }

    private void CancelStalePendingOrders(LiveSessionEntry session, IEnumerable<long> brokerOrderIds, IReadOnlyDictionary<long, ProtoOAOrder> brokerOrders)
    {
        if (session.Engine == null)
            return;
        if (session.PendingOrderIdsByBrokerId.IsEmpty)
            return;

        var openBrokerOrderIds = brokerOrderIds.ToHashSet();
        // If the gate cannot be taken within the timeout, the whole pass is skipped and the map is
        // left untouched.
        if (!Monitor.TryEnter(session.EngineGate, engineLockTimeout))
        {
            Logger.LogWarning(
                "Timed out acquiring the engine lock for session {SessionId}; stale pending orders were not cancelled.",
                session.Id);
            return;
        }

        try
        {
            var utcNow = DateTime.UtcNow;
            var cancelUnreported = !IsBrokerAuthoritative(session);
            // Iterates over a snapshot, so removing map entries inside the loop is allowed.
            foreach (var (brokerOrderId, localOrderId) in session.PendingOrderIdsByBrokerId.ToArray())
            {
                if (openBrokerOrderIds.Contains(brokerOrderId))
                    continue;

                var pendingOrder = session.Engine.Orders.PendingOrders.FirstOrDefault(order => order.Id == localOrderId);
                // A mapping whose local order is no longer pending is just dropped.
                if (pendingOrder == null)
                {
                    session.PendingOrderIdsByBrokerId.TryRemove(brokerOrderId, out _);
                    continue;
                }

                // In sessions that are not broker-authoritative, stop-loss and take-profit orders
                // missing from the broker list are cancelled outright. Other orders need broker
                // evidence first.
                var cancel = cancelUnreported
                    && (pendingOrder.Intent is OrderIntent.StopLoss or OrderIntent.TakeProfit);
                if (!cancel)
                {
                    // An order with no broker record, any executed volume or a filled status is
                    // left in place for a later pass.
                    if (!brokerOrders.TryGetValue(brokerOrderId, out var brokerOrder))
                        continue;
                    if (brokerOrder.ExecutedVolume > 0)
                        continue;
                    if (brokerOrder.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled)
                        continue;

                    // Only rejected, expired or cancelled broker orders lead to a local
                    // cancellation.
                    cancel = brokerOrder.OrderStatus is ProtoOAOrderStatus.OrderStatusRejected
                        or ProtoOAOrderStatus.OrderStatusExpired
                        or ProtoOAOrderStatus.OrderStatusCancelled;
                    if (!cancel)
                        continue;
                }

                session.PendingOrderIdsByBrokerId.TryRemove(brokerOrderId, out _);
                session.Engine.Orders.CancelPendingOrderFromBroker(localOrderId, ResolveCancellationTime(pendingOrder, utcNow));
            }
        }
        finally
        {
            // Released in finally so the gate is freed even if a cancellation throws.
            Monitor.Exit(session.EngineGate);
        }
    }
}
