/*
 * Handles broker execution events for live sessions and supplies a few related helpers. Order
 * events are filtered and queued under executionLock with a cloned order, an adjusted terminal
 * flag, a UTC timestamp and the session's recovery epoch. Position events are queued the same way.
 * Both paths then schedule a drain, and ProcessExecutionEvent decides whether an execution is
 * forwarded to the position path or instead resets the position subscription. The helpers read the
 * net position under the engine gate, apply quantity contract updates that keep the same units,
 * add upcoming events to futures contract status, and shift bar prices by an offset.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns 0 when the session has no engine or the engine is not ready. Otherwise the positions
    /// are read while holding EngineGate. An ExecutionAccountPositionManager supplies the
    /// accounting mode per symbol; any other manager supplies a single mode.
    /// </summary>
    private static decimal GetNetPosition(LiveSessionEntry session)
    {
        var backtestEngine = session.Engine;
        if (backtestEngine is null)
            return 0m;

        if (!session.IsEngineReady)
            return 0m;

        lock (session.EngineGate)
        {
            var symbol = GetLogicSymbol(session);
            var positions = backtestEngine.Positions;
            var mode = positions is ExecutionAccountPositionManager executionPositionManager
                ? executionPositionManager.GetMode(symbol)
                : positions.Mode;
            // In hedging mode the hedge quantities are summed; quantities 2 and 3 give 5.
            if (mode == PositionAccountingMode.Hedging)
            {
                return positions
                    .GetHedgePositions(symbol)
                    .Sum(position => position.Quantity);
            }

            // Outside hedging mode, the single position's quantity is the net position.
            return positions.GetPosition(symbol).Quantity;
        }
    }

    /// <summary>
    /// Drops the event for stopping or market-data-only sessions, for sessions using event-driven
    /// order state, and for orders that are missing, have a non-positive id, or are
    /// stop-loss/take-profit orders. For the provider matched by the Messages.mB() check, it also
    /// drops events that carry a different trader account id.
    /// </summary>
    private void OnOrderExecution(PositionKey session, ProtoOAExecutionEvent executionEvent)
    {
        ProtoOAOrder order;
        bool isTerminal;
        if (session.isStopping || session.isMarketDataOnly)
            return;
        if (session.UsesEventDrivenOrderState)
            return;
        order = executionEvent.Order;
        if (order is null)
            return;
        if (order.OrderId <= 0)
            return;
        if (order.OrderType == ProtoOAOrderType.StopLossTakeProfit)
            return;
        if (session.ProviderId == global::Localization.Messages.mB() &&
            executionEvent.HasCtidTraderAccountId &&
            executionEvent.CtidTraderAccountId != session.BrokerClient.AccountId)
            return;
        isTerminal = IsTerminal(order);
        if (isTerminal)
        {
            var executionType = executionEvent.ExecutionType;
            // The flag stays true only for a terminal order whose execution type is not fill,
            // cancel, expiry or rejection. For example, a terminal order reported with OrderFilled
            // is queued with false.
            isTerminal = executionType != ProtoOAExecutionType.OrderFilled &&
                executionType is not (ProtoOAExecutionType.OrderCancelled
                    or ProtoOAExecutionType.OrderExpired
                    or ProtoOAExecutionType.OrderRejected);
        }
        // The epoch is read under stateLock before executionLock is taken, so the two locks are
        // never held together here.
        long recoveryEpoch;
        lock (session.stateLock)
            recoveryEpoch = session.RecoveryEpoch;
        lock (executionLock)
        {
            // isStopping is checked again inside the lock that guards the queue, because it may
            // have changed since the first check.
            if (session.isStopping)
                return;
            // The protobuf order is cloned, so later changes to the event object do not reach the
            // queued entry.
            orderUpdateQueue.Enqueue((
                session,
                order.Clone(),
                isTerminal,
                DateTime.UtcNow,
                recoveryEpoch));
        }
        // The drain is scheduled after executionLock is released.
        ScheduleExecutionDrain();
    }

    /// <summary>
    /// Applies no filtering of its own. The balance version comes from the deal's close-position
    /// detail and is 0 when the deal or the detail is absent.
    /// </summary>
    private void OnPositionExecution(PositionKey session, ProtoOAExecutionEvent executionEvent)
    {
        long recoveryEpoch;
        lock (session.stateLock)
            recoveryEpoch = session.RecoveryEpoch;
        lock (executionLock)
        {
            if (session.isStopping)
                return;
            pendingPositions.Enqueue((
                session,
                executionEvent.Position.Clone(),
                DateTime.UtcNow,
                recoveryEpoch,
                executionEvent.Deal?.ClosePositionDetail?.BalanceVersion ?? 0));
        }
        ScheduleExecutionDrain();
    }

    /// <summary>
    /// Reconciliation is needed for fills and partial fills, and for accepted or replaced
    /// executions that carry a position id above 0. Providers other than the one matched by the
    /// Messages.mB() check get a subscription reset instead. For the matched provider, the event is
    /// dropped if it is a lifecycle event, has no positive position id, is a protection position,
    /// or belongs to another account; otherwise it is forwarded to OnPositionExecution.
    /// </summary>
    private void ProcessExecutionEvent(PositionKey session, ProtoOAExecutionEvent executionEvent)
    {
        bool isProtectionPosition;
        ProtoOAExecutionType executionType;
        bool requiresReconcile;
        long? positionId;
        if (session.isStopping || session.isMarketDataOnly)
            return;
        if (session.UsesEventDrivenOrderState)
            return;
        executionType = executionEvent.ExecutionType;
        requiresReconcile =
            executionType is ProtoOAExecutionType.OrderFilled or ProtoOAExecutionType.OrderPartialFill ||
            (executionEvent.Position?.PositionId > 0 &&
                executionType is ProtoOAExecutionType.OrderAccepted or ProtoOAExecutionType.OrderReplaced);
        if (!requiresReconcile)
            return;
        if (session.ProviderId != global::Localization.Messages.mB())
        {
            ResetPositionSubscription(session);
            return;
        }
        if (IsPositionLifecycleEvent(executionEvent))
            return;
        positionId = executionEvent.Position?.PositionId;
        if (!positionId.HasValue || positionId.Value <= 0)
            return;
        isProtectionPosition = IsProtectionProtoPosition(executionEvent.Position);
        if (isProtectionPosition)
            return;
        if (executionEvent.HasCtidTraderAccountId &&
            executionEvent.CtidTraderAccountId != session.BrokerClient.AccountId)
            return;
        OnPositionExecution(session, executionEvent);
    }

    /// <summary>
    /// Returns true only when the updated contract is applied. An equal contract returns false. A
    /// change in quantity unit, units per lot, contract multiplier or transport units is logged as
    /// a warning and rejected. Only changes confined to other fields, such as the minimum, step or
    /// maximum, are applied.
    /// </summary>
    private bool UpdateQuantityContract(
        LiveSessionEntry session,
        LiveBrokerQuantityContract current,
        LiveBrokerQuantityContract updated,
        string source)
    {
        if (updated == current)
            return false;

        if (updated.QuantityUnit != current.QuantityUnit ||
            updated.UnitsPerLot != current.UnitsPerLot ||
            updated.ContractMultiplier != current.ContractMultiplier ||
            updated.TransportUnitsPerNativeQuantity != current.TransportUnitsPerNativeQuantity)
        {
            Logger.LogWarning(
                global::Localization.Messages.dLB(),
                session.Id,
                session.Symbol,
                current.UnitsPerLot,
                updated.UnitsPerLot,
                current.TransportUnitsPerNativeQuantity,
                updated.TransportUnitsPerNativeQuantity,
                source);
            return false;
        }

        // The contract is stored on the session before registration and refresh, both of which
        // receive the session.
        session.QuantityContract = updated;
        RegisterSymbolQuantityContract(session, session.BrokerSymbolId, updated);
        RefreshQuantityConstraints(session);
        Logger.LogInformation(
            global::Localization.Messages.dLb(),
            session.Id,
            session.Symbol,
            source,
            current.MinimumQuantity,
            updated.MinimumQuantity,
            current.QuantityStep,
            updated.QuantityStep,
            current.MaximumQuantity,
            updated.MaximumQuantity);
        return true;
    }

    /// <summary>
    /// Returns the input unchanged when it is null, its symbol is blank, or no upcoming events are
    /// built. Otherwise every field is copied into a new instance with UpcomingEvents replaced, so
    /// the input object is not modified.
    /// </summary>
    private LiveFuturesContractStatusDto EnrichContractStatus(
        LiveSessionEntry session,
        LiveFuturesContractStatusDto status)
    {
        if (status is null)
            return status;
        if (string.IsNullOrWhiteSpace(status.Symbol))
            return status;

        // No market context is passed when building the events.
        var upcomingEvents = BuildUpcomingFuturesEvents(
            session,
            status.Symbol,
            status.ExpirationDate,
            (MarketContext?)null);
        if (upcomingEvents is null)
            return status;

        return new LiveFuturesContractStatusDto
        {
            Symbol = status.Symbol,
            Root = status.Root,
            Exchange = status.Exchange,
            ExpirationDate = status.ExpirationDate,
            DaysToExpiry = status.DaysToExpiry,
            PointValue = status.PointValue,
            TickSize = status.TickSize,
            TickValue = status.TickValue,
            RollRecommendedSymbol = status.RollRecommendedSymbol,
            RollWarning = status.RollWarning,
            ContinuousSymbol = status.ContinuousSymbol,
            ActiveContract = status.ActiveContract,
            NextContract = status.NextContract,
            NextRollUtc = status.NextRollUtc,
            RollPending = status.RollPending,
            PendingPositionContract = status.PendingPositionContract,
            PendingPositionVolume = status.PendingPositionVolume,
            HistoryRevision = status.HistoryRevision,
            UpcomingEvents = upcomingEvents,
            AutoRoll = status.AutoRoll,
        };
    }

    /// <summary>
    /// A zero offset returns the same instance. Otherwise every price, including VWAP and the
    /// bid/ask quotes when present, is shifted by the offset, while volumes, tick count and volume
    /// scale are kept. For example, offset 0.5 turns close 100 into 100.5 and bid close 99.9 into
    /// 100.4.
    /// </summary>
    private static Bar AddPriceOffset(Bar bar, decimal offset)
    {
        if (offset == 0m)
            return bar;

        BarBidAsk? bidAsk = null;
        var sourceBidAsk = bar.SourceBidAsk;
        if (sourceBidAsk.HasValue)
        {
            var quote = sourceBidAsk.GetValueOrDefault();
            bidAsk = new BarBidAsk(
                quote.BidOpen + offset,
                quote.BidHigh + offset,
                quote.BidLow + offset,
                quote.BidClose + offset,
                quote.BidVolume,
                quote.AskOpen + offset,
                quote.AskHigh + offset,
                quote.AskLow + offset,
                quote.AskClose + offset,
                quote.AskVolume);
        }

        return new Bar(
            bar.Symbol,
            bar.Timestamp,
            bar.Open + offset,
            bar.High + offset,
            bar.Low + offset,
            bar.Close + offset,
            bar.Volume,
            bar.Timeframe,
            bar.SourceTickCount,
            bar.VolumeWeightedAveragePrice + offset,
            bidAsk,
            bar.VolumeScale);
    }
}
