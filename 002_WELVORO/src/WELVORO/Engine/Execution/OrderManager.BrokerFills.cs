/*
 * Applies broker-reported, recovered and simulated fills and cancellations to the order manager's
 * pending orders and open trades. ApplyNativeTransition turns a native position transition (open,
 * reduce, flat or reverse) into closed and open Trade records, splitting commission, swap and
 * excursion by quantity, then updates the per-symbol open-trade map cpl. The recovery methods put
 * pending orders and legacy positions back into state without a fill. Pending-order resolution
 * removes the order from cpd and cqs, publishes the resolved order and marks it resolved;
 * authoritative resolutions are also recorded in cpi, which
 * WasResolvedFromAuthoritativeBrokerState reads. Fill deltas go through a shared
 * ApplyBrokerFillDelta overload, and only the simulated path publishes the resulting events
 * itself.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using WELVORO.Engine.Native;
using System;
using System.Collections.Generic;
using System.IO;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Manages pending order execution in live trading.
/// Handles the lifecycle of pending orders: Pending -> Triggered -> Filled/Cancelled.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Builds the trade records for one native transition. The local function for the kind sets
    /// closedTrade and openTrade, then the shared tail registers or transfers tracking and updates
    /// cpl. fillOrder.Id is stamped on any close, order supplies the symbol and is the source for
    /// new trades, brokerCommission goes through Close or Commission, and reportingCommission is
    /// added to CommissionReportingCurrency separately.
    /// </summary>
    private TradeTransitionResult ApplyNativeTransition(
        Order order,
        Order fillOrder,
        decimal executionPrice,
        DateTime executionTime,
        Position positionBeforeFill,
        NativePositionTransition nativeTransition,
        decimal brokerCommission,
        decimal reportingCommission)
    {
        var symbol = order.Symbol;
        // Realized PnL is converted to account currency once, at the execution time, and passed to
        // whichever trade this fill closes.
        decimal accountRealizedPnl = ConvertProfitToAccount(symbol, nativeTransition.RealizedPnl, executionTime);
        // oldTrade is null when no trade is tracked for the symbol; Flat, Reduce and Reverse
        // dereference it with !, so those kinds require an existing trade.
        cpl.TryGetValue(symbol, out var oldTrade);
        Trade? closedTrade = null;
        Trade? openTrade = null;
        bool continuesOldTrade = false;

        switch (nativeTransition.TransitionKind)
        {
            case NativePositionTransitionKind.Open:
                Open();
                break;
            case NativePositionTransitionKind.Reduce:
                Reduce();
                break;
            case NativePositionTransitionKind.Flat:
                Flat();
                break;
            case NativePositionTransitionKind.Reverse:
                Reverse();
                break;
            default:
                // Any transition kind other than the four handled above is rejected before any
                // state is changed.
                throw new InvalidDataException(
                    $"ApplyNativeTransition(OrderId={order.Id}) does not support native transition kind '{nativeTransition.TransitionKind}' for internal migration fills.");
        }

        // Reduce closes a newly built split-off Trade, so that record needs its own registration;
        // Flat and Reverse close oldTrade itself, so its tracking moves to the closed record.
        if (closedTrade != null)
        {
            if (nativeTransition.TransitionKind == NativePositionTransitionKind.Reduce)
                RegisterTrade(closedTrade);
            else
                TransferTradeTracking(oldTrade!, closedTrade);
        }

        // Only Flat leaves openTrade null, and then the symbol's entry is dropped from cpl.
        if (openTrade == null)
        {
            cpl.Remove(symbol);
        }
        else
        {
            // Open on an existing position and Reduce both produce a with-copy of oldTrade, so its
            // tracking carries over; a fresh trade from a flat Open or from Reverse is registered
            // as new.
            if (continuesOldTrade)
                TransferTradeTracking(oldTrade!, openTrade);
            else
                RegisterTrade(openTrade);
            cpl[symbol] = openTrade;
        }

        // Runs after cpl is updated so the refresh sees the post-fill trade.
        RefreshOpenTradeState(symbol);
        return new TradeTransitionResult(closedTrade, openTrade);

        void Flat()
        {
            // The old trade's unrealized PnL is refreshed from the pre-fill position before it is
            // closed.
            UpdateOldTradeUnrealizedPnL(oldTrade, positionBeforeFill, symbol);
            closedTrade = oldTrade!.Close(executionPrice, executionTime, brokerCommission, fillOrder.Id, accountRealizedPnl);
            // Close only takes the account-side commission, so the reporting-currency commission
            // for this fill is added on afterwards.
            closedTrade = closedTrade with { CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + reportingCommission };
        }

        void Open()
        {
            // An Open on a non-flat position adds to it in the same direction: the existing trade
            // keeps its identity, takes the native quantity and average price, and accumulates
            // this fill's commissions.
            if (!positionBeforeFill.IsFlat)
            {
                UpdateOldTradeUnrealizedPnL(oldTrade, positionBeforeFill, symbol);
                openTrade = oldTrade! with
                {
                    Quantity = Math.Abs(nativeTransition.NewSignedQuantity),
                    EntryPrice = nativeTransition.NewAveragePrice,
                    Commission = oldTrade.Commission + brokerCommission,
                    CommissionReportingCurrency = oldTrade.CommissionReportingCurrency + reportingCommission,
                };
                continuesOldTrade = true;
                return;
            }

            // A flat position with a tracked trade means the two have diverged, so the fill is
            // refused.
            if (oldTrade != null)
                throw new InvalidDataException($"Open transition found an existing open trade for {symbol}.");

            openTrade = CreateOpenTrade(order, nativeTransition.NewSignedQuantity, nativeTransition.NewAveragePrice, executionTime, brokerCommission, reportingCommission);
        }

        void Reduce()
        {
            UpdateOldTradeUnrealizedPnL(oldTrade, positionBeforeFill, symbol);
            var reducedTrade = oldTrade!;
            // The closed quantity must lie strictly between zero and the open quantity; closing
            // all of it would be a Flat transition.
            if (nativeTransition.ClosedQuantity <= decimal.Zero || nativeTransition.ClosedQuantity >= reducedTrade.Quantity)
                throw new InvalidDataException("Reduce transition closed quantity is outside the open trade quantity.");

            // Example: 3 units open with commission 6 and ClosedQuantity 1 gives closedPortion
            // 1/3, so the closed part carries 2 and the remaining trade keeps 4. Swap and
            // excursions are split the same way, so both parts always sum to the original values.
            decimal closedPortion = nativeTransition.ClosedQuantity / reducedTrade.Quantity;
            decimal closedCommission = reducedTrade.Commission * closedPortion;
            decimal closedReportingCommission = reducedTrade.CommissionReportingCurrency * closedPortion;
            decimal closedSwap = reducedTrade.Swap * closedPortion;
            decimal closedReportingSwap = reducedTrade.SwapReportingCurrency * closedPortion;
            decimal closedMaxFavorableExcursion = reducedTrade.MaxFavorableExcursion * closedPortion;
            decimal closedMaxAdverseExcursion = reducedTrade.MaxAdverseExcursion * closedPortion;
            // The closed part keeps the original entry time, price, entry order id and tag; Close
            // then adds this fill's whole brokerCommission on top of the proportional share and
            // records all of accountRealizedPnl.
            closedTrade = new Trade(reducedTrade.Symbol, reducedTrade.Direction, reducedTrade.EntryTime, reducedTrade.EntryPrice, nativeTransition.ClosedQuantity, reducedTrade.ContractSize)
            {
                EntryOrderId = reducedTrade.EntryOrderId,
                Tag = reducedTrade.Tag,
                Commission = closedCommission,
                CommissionReportingCurrency = closedReportingCommission,
                Swap = closedSwap,
                SwapReportingCurrency = closedReportingSwap,
                MaxFavorableExcursion = closedMaxFavorableExcursion,
                MaxAdverseExcursion = closedMaxAdverseExcursion,
            }.Close(executionPrice, executionTime, brokerCommission,
                fillOrder.Id, accountRealizedPnl);
            closedTrade = closedTrade with { CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + reportingCommission };
            // The remaining quantity comes from the native NewSignedQuantity rather than from
            // subtracting ClosedQuantity locally.
            openTrade = reducedTrade with
            {
                Quantity = Math.Abs(nativeTransition.NewSignedQuantity),
                Commission = reducedTrade.Commission - closedCommission,
                CommissionReportingCurrency = reducedTrade.CommissionReportingCurrency - closedReportingCommission,
                Swap = reducedTrade.Swap - closedSwap,
                SwapReportingCurrency = reducedTrade.SwapReportingCurrency - closedReportingSwap,
                MaxFavorableExcursion = reducedTrade.MaxFavorableExcursion - closedMaxFavorableExcursion,
                MaxAdverseExcursion = reducedTrade.MaxAdverseExcursion - closedMaxAdverseExcursion,
            };
            continuesOldTrade = true;
        }

        void Reverse()
        {
            UpdateOldTradeUnrealizedPnL(oldTrade, positionBeforeFill, symbol);
            // This fill's commission is split between the closing and the new leg by quantity.
            // Example: closing 2 and opening 1 with brokerCommission 3 gives 2 to the close and 1
            // to the new trade.
            var decomposition = nativeTransition.ClosedQuantity + Math.Abs(nativeTransition.NewSignedQuantity);
            // A zero total would divide by zero below, so it is rejected.
            if (decomposition <= decimal.Zero)
                throw new InvalidDataException("Reverse transition has no quantity to allocate commission to.");

            decimal closedCommission = brokerCommission * nativeTransition.ClosedQuantity / decomposition;
            decimal closedReportingCommission = reportingCommission * nativeTransition.ClosedQuantity / decomposition;
            // The open share is taken as the remainder, so the two shares always add up to the
            // full commission despite rounding.
            decimal openCommission = brokerCommission - closedCommission;
            decimal openReportingCommission = reportingCommission - closedReportingCommission;

            closedTrade = oldTrade!.Close(executionPrice, executionTime, closedCommission, fillOrder.Id, accountRealizedPnl);
            closedTrade = closedTrade with { CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + closedReportingCommission };
            // The opposite-direction leg starts as a brand-new trade at the native average price.
            openTrade = CreateOpenTrade(order, nativeTransition.NewSignedQuantity, nativeTransition.NewAveragePrice, executionTime, openCommission, openReportingCommission);
        }
    }

    /// <summary>
    /// The closed trade is published first with false, then the open trade with true; either may be
    /// absent.
    /// </summary>
    private void PublishTransitionTrades(TradeTransitionResult transition)
    {
        if (transition.ClosedTrade != null)
            PublishTradeEvent(new TradeEvent(transition.ClosedTrade, false, null));

        if (transition.OpenTrade != null)
            PublishTradeEvent(new TradeEvent(transition.OpenTrade, true, null));
    }

    /// <summary>
    /// Validation runs before the duplicate check, so an invalid order throws even if its id is
    /// already pending; a valid order with an id already in cpd is ignored, which makes repeated
    /// recovery calls harmless.
    /// </summary>
    public void InjectRecoveredPendingOrder(Order order)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        OrderLifecycleValidator.ValidatePendingRecovery(order);

        if (cpd.ContainsKey(order.Id))
            return;

        StorePendingOrder(order);
        BindPendingOrder(order);
        cph.Add(order.Id);
    }

    /// <summary>
    /// Recovers a position with no known entry commission.
    /// </summary>
    public long? InjectRecoveredPosition(Symbol symbol, decimal signedQuantity, decimal entryPrice, DateTime entryTime)
        => InjectRecoveredPosition(symbol, signedQuantity, entryPrice, entryTime, null, null);

    internal long? InjectRecoveredPosition(
        Symbol symbol,
        decimal signedQuantity,
        decimal entryPrice,
        DateTime entryTime,
        decimal? entryCommissionAccount,
        decimal? entryCommissionReporting)
    {
        // A zero quantity is a no-op and returns null, leaving all state untouched.
        if (signedQuantity == decimal.Zero)
            return null;

        var direction = signedQuantity > 0m ? TradeDirection.Buy : TradeDirection.Sell;
        var quantity = Math.Abs(signedQuantity);
        HedgePosition? hedgePosition = null;

        // In hedge mode the recovery opens its own hedge position with order id 0L and a fixed
        // tag; otherwise the netted position is set directly.
        if (GetAccountingMode(symbol) == PositionAccountingMode.Hedge)
        {
            hedgePosition = coz.OpenHedgePosition(
                symbol,
                quantity,
                entryPrice,
                entryTime,
                direction,
                0L,
                "Recovered legacy position");
        }
        else
        {
            coz.SetPosition(symbol, signedQuantity, entryPrice);
        }

        if (hedgePosition != null)
        {
            ApplyRecoveredHedgeOpen(hedgePosition, decimal.Zero, entryTime, null);
        }
        else
        {
            // For netting, the native engine computes a transition from flat (zero quantity and
            // price) to the recovered quantity with zero commission, and that transition is
            // applied like a fill.
            var nativeTransition = NativeEngine.CalculateNettingPositionTransition(
                decimal.Zero,
                decimal.Zero,
                signedQuantity,
                entryPrice,
                GetLeverage(symbol),
                decimal.Zero,
                GetContractSize(symbol));
            ApplyRecoveredNettingTransition(symbol, nativeTransition, decimal.Zero, entryPrice, entryTime, null);
        }

        var contractSize = GetContractSize(symbol);
        // The recovered trade is built here and stored under the hedge position id in cqz or under
        // the symbol in cpl.
        var recoveredTrade = new Trade(symbol, direction, entryTime, entryPrice, quantity, contractSize)
        {
            Tag = "Recovered legacy position"
        };
        RegisterTrade(recoveredTrade);

        if (hedgePosition != null)
            cqz[hedgePosition.Id] = recoveredTrade;
        else
            cpl[symbol] = recoveredTrade;

        // Entry commission counts as known when either the account or the reporting value was
        // supplied.
        RecordRecoveredEntry(
            symbol,
            direction == TradeDirection.Buy,
            entryTime,
            new RecoveredEntryCommission(entryCommissionAccount.HasValue || entryCommissionReporting.HasValue, entryCommissionAccount, entryCommissionReporting),
            hedgePosition?.Id);
        RefreshOpenTradeState(symbol);
        PublishTradeEvent(new TradeEvent(recoveredTrade, true, null));

        // Returns the hedge position id, or null for a netting position.
        return hedgePosition?.Id;
    }

    /// <summary>
    /// Returns preferredId when cpg does not hold it; otherwise draws ids from Order.NextId until
    /// one is unused. A non-positive id throws. The id is not reserved here.
    /// </summary>
    public long GetAvailableOrderId(long preferredId)
    {
        long candidate = preferredId;
        while (cpg.ContainsKey(candidate))
        {
            candidate = Order.NextId();
            if (candidate <= 0)
                throw new InvalidOperationException("Failed to allocate a valid local order id.");
        }

        return candidate;
    }

    public bool WasResolvedFromAuthoritativeBrokerState(long orderId) => cpi.Contains(orderId);

    /// <summary>
    /// Resolves a pending order against broker state without touching trades or positions; returns
    /// false when the id is not pending. A broker quantity below the order quantity is recorded as
    /// a cancellation carrying the filled quantity and price; a null or full quantity becomes a
    /// fill.
    /// </summary>
    public bool MarkPendingOrderFilledAfterAuthoritativePosition(
        long orderId,
        DateTime resolvedTime,
        decimal fillPrice,
        decimal? brokerFilledQuantity = null)
    {
        if (!cpd.TryGetValue(orderId, out var pendingOrder))
            return false;

        if (fillPrice <= decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(fillPrice));

        if (brokerFilledQuantity.HasValue && brokerFilledQuantity.GetValueOrDefault() <= decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(brokerFilledQuantity));

        // The normalized time is used for every lifecycle timestamp set below.
        resolvedTime = NormalizePendingResolutionTime(pendingOrder, resolvedTime);

        Order resolvedOrder;
        decimal filledQuantity = brokerFilledQuantity.GetValueOrDefault();
        if (brokerFilledQuantity.HasValue && filledQuantity < pendingOrder.Quantity)
        {
            resolvedOrder = pendingOrder.Cancel(resolvedTime) with
            {
                FilledQuantity = filledQuantity,
                FillPrice = fillPrice
            };
            OrderLifecycleValidator.Validate(resolvedOrder);
        }
        else
        {
            var triggeredTime = pendingOrder.TriggeredTime;
            // An untriggered trigger order is triggered at the same time first, so it follows
            // Pending, Triggered, Filled.
            var executableOrder = pendingOrder.Type == OrderType.Trigger && !triggeredTime.HasValue
                ? pendingOrder.Trigger(resolvedTime)
                : pendingOrder;

            resolvedOrder = executableOrder.Fill(fillPrice, resolvedTime);
        }

        // Removal happens before publishing, and cpi records the id so the resolution is known to
        // come from authoritative state.
        RemovePendingOrder(pendingOrder, false);
        cqs.Remove(orderId);
        PublishResolvedOrder(orderId, resolvedOrder);
        MarkResolved(orderId);
        cpi.Add(orderId);
        return true;
    }

    /// <summary>
    /// Returns null when the id is not pending; otherwise it opens the reflected fill and returns
    /// the order from the reported resolution, which may also be null.
    /// </summary>
    public Order? ApplyReflectedBrokerOrderFill(long orderId, Symbol symbol, OrderDirection direction, decimal quantity, decimal price, DateTime time)
    {
        if (!cpd.ContainsKey(orderId))
        {
            return null;
        }

        if (quantity <= decimal.Zero || price <= decimal.Zero)
        {
            throw new InvalidDataException("ApplyReflectedBrokerOrderFill received a non-positive fill quantity or price.");
        }

        var resolution = ExecuteReflectedBrokerOrderOpen(orderId, symbol, direction, quantity, price, time);
        return ReportOrderResolution(resolution)?.Order;
    }

    public bool CancelPendingOrderFromBroker(long orderId, DateTime resolvedTime)
    {
        // Returns false for an id that is not pending; otherwise the order is removed, cancelled
        // at the normalized time, published with a broker-state reason, and marked resolved.
        if (!cpd.TryGetValue(orderId, out var pendingOrder))
            return false;

        resolvedTime = NormalizePendingResolutionTime(pendingOrder, resolvedTime);
        RemovePendingOrder(pendingOrder, false);
        cqs.Remove(orderId);
        var cancelledOrder = pendingOrder.Cancel(resolvedTime);
        PublishResolvedOrder(orderId, cancelledOrder);
        EmitLifecycleShortcut(orderId, "Cancelled due to broker state: order absent from broker pending orders");
        MarkResolved(orderId);

        return true;
    }

    /// <summary>
    /// Applies an authoritative broker fill with closeEconomicsAuthoritative set. A null result
    /// throws, so callers cannot mistake a skipped fill for success. Events are not published on
    /// this path.
    /// </summary>
    public AuthoritativeBrokerFillResult ApplyBrokerFillDelta(
        AuthoritativeBrokerFillIdentity executionIdentity,
        long orderId,
        decimal fillQuantity,
        decimal fillPrice,
        DateTime fillTime,
        BrokerCloseEconomicsSource closeEconomicsSource = BrokerCloseEconomicsSource.BrokerDeal)
    {
        var result = ApplyBrokerFillDelta(executionIdentity, orderId, fillQuantity, fillPrice, fillTime, true, closeEconomicsSource, false);
        if (result == null)
            throw new InvalidOperationException($"Authoritative broker fill for pending order {orderId} was not applied; reconciliation will not assume success.");
        return result;
    }

    public bool ApplySimulatedFillDelta(long orderId, decimal fillQuantity, decimal fillPrice, DateTime fillTime)
    {
        return TryApplySimulatedFillDelta(orderId, fillQuantity, fillPrice, fillTime);
    }

    /// <summary>
    /// Applies a fill with no execution identity and non-authoritative close economics. On success
    /// it raises AccountingStateCommitted with the fill time, then publishes each trade event
    /// before the order event. A null result returns false with nothing published.
    /// </summary>
    private bool TryApplySimulatedFillDelta(long orderId, decimal fillQuantity, decimal fillPrice, DateTime fillTime, bool isReconciliationMismatch = false)
    {
        var result = ApplyBrokerFillDelta(
            executionIdentity: null,
            orderId: orderId,
            fillQuantity: fillQuantity,
            fillPrice: fillPrice,
            fillTime: fillTime,
            closeEconomicsAuthoritative: false,
            closeEconomicsSource: BrokerCloseEconomicsSource.BrokerDeal,
            isReconciliationMismatch: isReconciliationMismatch);

        if (result == null)
            return false;

        if (AccountingStateCommitted != null)
            AccountingStateCommitted(fillTime);
        foreach (var tradeEvent in result.TradeEvents)
            coy.Publish(tradeEvent);
        coy.Publish(result.OrderEvent);
        return true;
    }
}
