/*
 * Handles broker execution events for a live trading session. It checks whether a local order
 * still maps to an open broker position, buffers or queues incoming events, decides which fills
 * count as protected or applicable, turns close details into decimal economics, and applies fills
 * to the session engine. Events are cloned before they go into the startup buffer or the pending
 * queue, and each of these refuses new events once it holds 1024. Fills are applied under the
 * session's ExecutionApplyGate, and engine changes under its EngineGate.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Engine;
using WELVORO.Engine.Execution;
using Backtesting;
using System.Linq;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// The checks run in a fixed order: the broker-authoritative allocation, then shared positions,
    /// then the order's own position id, then the position-key fallback. The first mode that
    /// applies gives the answer.
    /// </summary>
    private bool HasTrackedPosition(LiveSessionEntry session, long localOrderId)
    {
        // A tracked order in a broker-authoritative session counts as holding a position while the
        // virtual allocation is non-zero. With 0.5 lots this returns true; with 0 lots it falls
        // through to the later checks.
        if (IsBrokerAuthoritative(session)
            && session.TrackedOrders.ContainsKey(localOrderId)
            && session.BrokerBackedVirtualAllocation is { } allocation
            && allocation.SignedQuantityLots != 0m)
            return true;

        if (UsesSharedBrokerPositions(session))
        {
            if (session.TrackedOrders.TryGetValue(localOrderId, out TrackedOrder sharedOrder)
                && sharedOrder.CTraderPositionId > 0
                && session.SharedPositions.ContainsKey(sharedOrder.CTraderPositionId.Value))
                return true;
            // Even when the order's own position is not shared, any shared position the session
            // owns makes this true.
            return session.SharedPositions.Values.Any(position => OwnsPosition(session, position));
        }

        // A null or non-positive position id fails the lifted comparison, so the key-based
        // fallback below is used.
        if (session.TrackedOrders.TryGetValue(localOrderId, out TrackedOrder trackedOrder)
            && trackedOrder.CTraderPositionId > 0)
            return session.OpenPositions.ContainsKey(trackedOrder.CTraderPositionId.Value);

        // The position id stored under the session's position key decides the result. A missing or
        // non-positive id means there is no position.
        if (!session.PositionIdsByKey.TryGetValue(GetPositionKey(session).ToString(), out long fallbackPositionId))
            return false;
        return fallbackPositionId > 0 && session.OpenPositions.ContainsKey(fallbackPositionId);
    }
    private StartupExecutionBufferResult BufferStartupExecution(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent)
    {
        // This check is cheap and runs before the lock. The flag is read again under the gate
        // before anything is queued.
        if (!IsStartupBufferingEnabled(session))
            return StartupExecutionBufferResult.NotBuffering;

        lock (session.StartupExecutionBufferGate)
        {
            if (!session.StartupExecutionBuffering)
                return StartupExecutionBufferResult.NotBuffering;

            // At 1024 stored events the new event is dropped and the failure text is recorded.
            // Events already buffered stay where they are.
            if (session.StartupExecutionBuffer.Count >= 1024)
            {
                session.StartupExecutionBufferFailure =
                    $"Startup execution buffer exceeded {1024} events before the opening flat baseline was sealed";
                return StartupExecutionBufferResult.Overflow;
            }

            session.StartupExecutionBuffer.Enqueue(executionEvent.Clone());
            return StartupExecutionBufferResult.Buffered;
        }
    }
    internal static OrderManager.AuthoritativeBrokerCloseEconomics BuildCloseEconomics(
        long accountId,
        ProtoOAClosePositionDetail closeDetail)
    {
        // If any of these fields is absent, the whole close detail is rejected with
        // InvalidDataException.
        if (!closeDetail.HasEntryPrice
            || !closeDetail.HasGrossProfit
            || !closeDetail.HasCommission
            || !closeDetail.HasSwap
            || !closeDetail.HasBalance
            || !closeDetail.HasMoneyDigits
            || !closeDetail.HasBalanceVersion)
            throw new InvalidDataException($"Account {accountId} close execution omitted the absolute broker entry price");
        if (!(closeDetail.EntryPrice > 0d))
            throw new InvalidDataException($"Account {accountId} close execution reported a non-positive broker entry price");
        if (closeDetail.BalanceVersion <= 0)
            throw new InvalidDataException($"Account {accountId} close execution reported a non-positive balance version");
        // 10^18 still fits in a decimal. With MoneyDigits 2 the scale is 100, so a GrossProfit of
        // 12345 becomes 123.45.
        if (closeDetail.MoneyDigits > 18u)
            throw new InvalidDataException($"Account {accountId} close execution reported {closeDetail.MoneyDigits} money digits, more than the 18 supported");
        var moneyScale = 1m;
        for (uint digit = 0; digit < closeDetail.MoneyDigits; digit++)
            moneyScale *= 10m;

        return new OrderManager.AuthoritativeBrokerCloseEconomics(
            (decimal)closeDetail.EntryPrice,
            closeDetail.GrossProfit / moneyScale,
            closeDetail.Commission / moneyScale,
            closeDetail.Swap / moneyScale,
            closeDetail.HasPnlConversionFee ? closeDetail.PnlConversionFee / moneyScale : 0m,
            closeDetail.Balance / moneyScale,
            closeDetail.BalanceVersion);
    }
    /// <summary>
    /// Returns false without queuing when 1024 events are already pending. Only the caller that
    /// sets ExecutionDrainScheduled starts a drain, so each session has at most one drain scheduled
    /// from here.
    /// </summary>
    private bool QueueExecutionEvent(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent, long? ownerLocalOrderId = null, bool applyOwnerState = true, System.Threading.Tasks.TaskCompletionSource? applied = null)
    {
        var startDrain = false;
        lock (session.ExecutionQueueGate)
        {
            if (session.PendingExecutions.Count >= 1024)
                return false;

            session.PendingExecutions.Enqueue(new CommandEntry(executionEvent.Clone(), ownerLocalOrderId, applyOwnerState, applied));
            if (!session.ExecutionDrainScheduled)
            {
                session.ExecutionDrainScheduled = true;
                startDrain = true;
            }
        }

        // The drain task is started after the gate is released.
        if (startDrain)
            System.Threading.Tasks.Task.Run(() => DrainPendingExecutionsAsync(session));
        return true;
    }
    /// <summary>
    /// True only for a non-closing full fill whose tracked requirements are met. A relative stop or
    /// target counts, an order PositionId of 0 is accepted, and intentionally unprotected orders
    /// return false.
    /// </summary>
    private bool IsProtectionSatisfied(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent, long positionId)
    {
        if (!ShouldVerifyProtection(session)) return false;
        if (executionEvent.ExecutionType != ProtoOAExecutionType.OrderFilled) return false;
        var order = executionEvent.Order;
        if (order == null || order.ClosingOrder) return false;
        if (order.PositionId > 0 && order.PositionId != positionId) return false;
        if (!TryLoadTrackedOrder(session, positionId, order.TradeData?.Label, out var requirements)) return false;
        if (requirements.IsIntentionallyUnprotected) return false;
        bool hasStopLoss = order.HasStopLoss || order.HasRelativeStopLoss;
        bool hasTakeProfit = order.HasTakeProfit || order.HasRelativeTakeProfit;
        if (requirements.RequiresStopLoss && !hasStopLoss) return false;
        return !requirements.RequiresTakeProfit || hasTakeProfit;
    }
    /// <summary>
    /// Only full or partial fills in broker-authoritative sessions reach the apply step. When
    /// ResolveOwnership returns true, the event is skipped and false is returned. The ownership and
    /// eligibility checks run before ExecutionApplyGate is taken.
    /// </summary>
    private bool ProcessExecutionEvent(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent, long? ownerLocalOrderId)
    {
        if (!IsBrokerAuthoritative(session)) return false;
        var executionType = executionEvent.ExecutionType;
        bool isFill = executionType == ProtoOAExecutionType.OrderFilled
            || executionType == ProtoOAExecutionType.OrderPartialFill;
        if (!isFill) return false;
        var orderContext = CreateOrderContext(session);
        if (OwnershipResolver.ResolveOwnership(in orderContext, executionEvent)) return false;
        if (RequiresOwnerEligibility(session) && !IsOwnerEligible(session, ownerLocalOrderId)) return false;
        lock (session.ExecutionApplyGate)
        {
            return ApplyExecutionEvent(session, executionEvent, ownerLocalOrderId);
        }
    }

    /// <summary>
    /// Throws when the session has no engine. The fill delta and any positive received-asset
    /// reduction use the same fill identity, both under EngineGate.
    /// </summary>
    private OrderManager.AuthoritativeBrokerFillResult ApplyBrokerFill(
        LiveSessionEntry session,
        ProtoOADeal deal,
        long accountId,
        decimal signedLots,
        decimal executionPrice,
        DateTime executedAt,
        OrderManager.BrokerCloseEconomicsSource economicsSource,
        decimal receivedAssetReduction = 0m)
    {
        lock (session.EngineGate)
        {
            var engine = session.Engine ?? throw new InvalidOperationException(
                $"Account {accountId} has cTrader OpenXorReverse fill, but engine is unavailable for {DescribeSession(session)} (deal {deal.DealId})");
            var fillIdentity = CreateFillIdentity(session, deal.DealId);
            var fillResult = engine.Orders.ApplyBrokerFillDelta(fillIdentity, accountId, signedLots, executionPrice, executedAt, economicsSource);
            if (receivedAssetReduction > 0m)
                engine.Orders.ApplyBrokerReceivedAssetReduction(fillIdentity, ResolveReceivedAsset(session), receivedAssetReduction);
            return fillResult;
        }
    }
}
