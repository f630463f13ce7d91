/*
 * Settles orders that fill completely against the local ledger, choosing netting or hedging
 * accounting per symbol. FinalizeCompletedFill sends orders that already have fills to
 * SettlePartialSubmission; otherwise the whole order goes to netting or to hedging. In netting,
 * the native engine computes the new signed quantity and average price. In hedging, a close order
 * is validated and then closes or reduces its target position, and any other order opens a new
 * hedge position. The fill paths release the order, record the filled order as authoritative,
 * update positions and publish trade and order events, while cqz holds the open Trade per hedge
 * position Id and must stay in step with the positions held by coz.
 */
using System.IO;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private void FinalizeCompletedFill(
        Order order, decimal fillPrice, DateTime timestamp)
    {
        // An order with earlier fills is settled only for its RemainingQuantity, so those fills
        // are not applied twice; for example, 10 ordered with 4 filled settles 6 here.
        if (order.FilledQuantity > 0m)
        {
            SettlePartialSubmission(
                order.Id, order.RemainingQuantity, fillPrice, timestamp,
                markRestingBrokerRemainderPending: true);
            return;
        }

        // Any accounting mode other than Hedging falls through to netting.
        if (GetAccountingMode(order.Symbol)
            != PositionAccountingMode.Hedging)
            ApplyWholeOrderToNetting(order, fillPrice, timestamp);
        else
            ApplyWholeOrderToHedging(order, fillPrice, timestamp);
    }

    private void ApplyWholeOrderToNetting(
        Order order, decimal fillPrice, DateTime timestamp)
    {
        Order filled = CreateFilledOrderFromAuthoritativeExecution(
            order, fillPrice, timestamp);

        // The order becomes a signed delta for the native calculation: a buy of 2 gives +2 and a
        // sell of 2 gives -2.
        decimal signedQty = order.IsBuy ? order.Quantity : -order.Quantity;
        // The position is read before SetPosition, so its pre-fill quantity and average price feed
        // both the transition and the trade built further down.
        Position pos = coz.GetPosition(order.Symbol);
        BrokerCostAllocation brokerAllocation =
            CreateBrokerAllocationForLocalMeaning(
                order.Symbol, order.Quantity, fillPrice,
                order.IsBuy, timestamp,
                order.Id, true, "local_fill");
        // The native engine combines the existing position with the signed fill, using the
        // allocation's source-currency cost, leverage and contract size.
        NativePositionTransition transition =
            NativeEngine.CalculateNettingPositionTransition(
                pos.Quantity, pos.AveragePrice,
                signedQty, fillPrice,
                GetLeverage(order.Symbol),
                brokerAllocation.Quote.SourceAmount,
                GetContractSize(order.Symbol));

        // The prior absolute size is passed alongside the transition so the accounting can compare
        // what was held before the fill with what is held after it.
        var nettingAccounting = CreateNettingAccounting(
            order.Symbol,
            transition,
            Math.Abs(pos.Quantity),
            fillPrice,
            timestamp,
            brokerAllocation.AccountAmount,
            null);

        // Update position via position manager.
        coz.SetPosition(
            order.Symbol,
            transition.NewSignedQuantity,
            transition.NewAveragePrice);
        // Accounting is applied only after the position manager holds the new quantity and average
        // price.
        ApplyNettingAccounting(order.Symbol, nettingAccounting);
        RecordConversionQuote(order.Symbol, brokerAllocation.Quote);

        // The flag is true only when the resulting position is non-zero and on the order's side.
        // For example, long 1 then sell 3 gives -2, which is true; long 3 then sell 1 gives +2,
        // which is false; ending flat is false.
        var reportingAmount = CreateReportingAmount(
            order,
            filled.FillPrice ?? fillPrice,
            transition.NewSignedQuantity != decimal.Zero
                && (transition.NewSignedQuantity > decimal.Zero) == order.IsBuy);
        // The order is released and its filled form recorded before any position-change
        // notification or event goes out.
        ReleaseOrder(order, false);
        RecordAuthoritativeOrder(order.Id, filled);

        // The long flag is true only for a positive resulting quantity, so a flat result reports
        // false.
        OnSymbolPositionChanged(
            order.Symbol,
            transition.NewSignedQuantity > decimal.Zero,
            timestamp,
            reportingAmount,
            null);
        // The trades are built from the pre-fill position and the transition, carrying the
        // converted commission and the reporting-currency cost.
        var nettingTrades = BuildNettingTradeForAllocation(
            order, filled, fillPrice, timestamp, pos, transition,
            nettingAccounting.ConvertedCommission,
            brokerAllocation.ReportingAmount);
        PublishNettingTrades(nettingTrades);

        // The order event is published last, after any netting trades.
        PublishOrderEvent(new OrderEvent(filled, order.Status));
    }

    private void ApplyWholeOrderToHedging(
        Order order, decimal fillPrice, DateTime timestamp)
    {
        // Check if this is a close order (targeting existing position)
        HedgePosition? closeTarget = null;
        // Only close orders are validated. A failed validation rejects the order without touching
        // positions or building costs. Non-close orders skip this check, leave closeTarget null
        // and open a new position.
        if (IsCloseOrder(order)
            && !TryValidateCloseFill(order, out closeTarget, out string rejectReason))
        {
            RejectOrder(order, rejectReason, timestamp);
            return;
        }

        Order filledOrder = CreateFilledOrderFromAuthoritativeExecution(
            order, fillPrice, timestamp);
        // The reporting flag is true only for an Open intent that has no close target.
        var reportingAmount = CreateReportingAmount(
            order,
            filledOrder.FillPrice ?? fillPrice,
            closeTarget == null && order.Intent == OrderIntent.Open);
        // One allocation covers the whole order quantity and is handed to the close or reduce
        // helpers, so they do not build their own.
        BrokerCostAllocation brokerAllocation =
            CreateBrokerAllocationForLocalMeaning(
                order.Symbol, order.Quantity, fillPrice,
                order.IsBuy, timestamp,
                order.Id, true, "local_fill");

        if (closeTarget != null)
        {
            ReleaseOrder(order, false);
            RecordAuthoritativeOrder(order.Id, filledOrder);

            // A close for the full size removes the position; anything smaller reduces it.
            // Validation keeps a PartialClose at or below the position size, so an equal size
            // takes this branch rather than the reduce path, which throws on a full-size quantity.
            if (order.Quantity == closeTarget.Quantity)
            {
                CloseHedgePositionFromOrder(
                    closeTarget,
                    fillPrice,
                    timestamp,
                    filledOrder.Id,
                    brokerAllocation,
                    true,
                    null);
            }
            else
            {
                ReduceHedgePositionFromOrder(
                    closeTarget,
                    order.Quantity,
                    fillPrice,
                    timestamp,
                    filledOrder.Id,
                    brokerAllocation,
                    true,
                    null);
            }
        }
        else
        {
            // Otherwise, this is a new position
            TradeDirection newPositionDirection = order.IsBuy
                ? TradeDirection.Long
                : TradeDirection.Short;

            // This placeholder, with Id long.MinValue, exists only to compute open accounting and
            // the trade before the ledger position is created.
            var provisionalPosition = new HedgePosition
            {
                Id = long.MinValue,
                Symbol = order.Symbol,
                Quantity = order.Quantity,
                Direction = newPositionDirection,
                EntryPrice = fillPrice,
                EntryTime = timestamp,
                EntryOrderId = order.Id,
                Label = order.Label
            };
            var openAccounting = CreateHedgeOpenAccounting(
                provisionalPosition,
                brokerAllocation.Quote.SourceAmount,
                timestamp,
                brokerAllocation.AccountAmount,
                false);
            Trade newPositionTrade = CreateOpenTrade(
                order,
                order.SignedQuantity,
                fillPrice,
                timestamp,
                openAccounting.ConvertedCommission,
                brokerAllocation.ReportingAmount);

            ReleaseOrder(order, false);
            RecordAuthoritativeOrder(order.Id, filledOrder);

            // The ledger assigns the real position Id, which keys cqz and the position-change
            // notification.
            HedgePosition newPos = coz.OpenHedgePosition(
                order.Symbol, order.Quantity, fillPrice, timestamp,
                newPositionDirection, order.Id, order.Label);
            ApplyHedgeOpenAccounting(newPos, openAccounting);
            RegisterTrade(newPositionTrade);
            cqz[newPos.Id] = newPositionTrade; // keyed by ledger position Id
            RecordConversionQuote(order.Symbol, brokerAllocation.Quote);
            OnSymbolPositionChanged(
                order.Symbol,
                newPos.IsLong,
                timestamp,
                reportingAmount,
                newPos.Id);
            // Symbol state is recalculated after the new position, its trade and its quote are all
            // in place.
            RecalculateSymbolState(order.Symbol);
            PublishTradeEvent(new TradeEvent(newPositionTrade, true, null));
        }

        PublishOrderEvent(new OrderEvent(filledOrder, order.Status));
    }

    /// <summary>
    /// The checks run in a fixed order: target id, existence, symbol, quantity, then direction. On
    /// any failure it returns false with a reason and a null target. On success it returns the
    /// position and an empty reason.
    /// </summary>
    private bool TryValidateCloseFill(
        Order order,
        out HedgePosition? targetPosition,
        out string rejectionReason)
    {
        targetPosition = null;

        if (order.TargetPositionId == null)
        {
            rejectionReason =
                "Close order missing TargetPositionId";

            return false;
        }

        // The lookup can return null, which the next check turns into a rejection.
        targetPosition =
            coz.GetHedgePosition(
                order.TargetPositionId.Value);

        if (targetPosition == null)
        {
            rejectionReason =
                $"Target position not found: {order.TargetPositionId}";

            return false;
        }

        if (targetPosition.Symbol != order.Symbol)
        {
            rejectionReason =
                $"Symbol mismatch - Position {targetPosition.Id}: {targetPosition.Symbol}, Order: {order.Symbol}";

            targetPosition = null;

            return false;
        }

        // Quantities are compared against RemainingQuantity, not the original order size.
        var remainingQuantity =
            order.RemainingQuantity;

        // Close needs an exact match with the position size, PartialClose may not exceed it, and
        // any other intent skips the quantity check.
        if (order.Intent == OrderIntent.Close)
        {
            if (targetPosition.Quantity != remainingQuantity)
            {
                rejectionReason =
                    $"Close quantity mismatch - Remaining: {remainingQuantity}, Position {targetPosition.Id}: {targetPosition.Quantity}";

                targetPosition = null;

                return false;
            }
        }
        else if (order.Intent == OrderIntent.PartialClose)
        {
            if (remainingQuantity > targetPosition.Quantity)
            {
                rejectionReason =
                    $"Exceeds position quantity - Remaining: {remainingQuantity}, Position {targetPosition.Id}: {targetPosition.Quantity}";

                targetPosition = null;

                return false;
            }
        }

        // A long target can only be closed by a Sell and a short target only by a Buy; for
        // example, a Buy against a long position is rejected.
        var oppositeDirection =
            targetPosition.IsLong
                ? OrderDirection.Sell
                : OrderDirection.Buy;

        if (order.Direction != oppositeDirection)
        {
            rejectionReason =
                $"Direction mismatch - Order direction: {order.Direction}, Position direction: {targetPosition.Direction}, Position: {targetPosition.Id}";

            targetPosition = null;

            return false;
        }

        rejectionReason = string.Empty;

        return true;
    }

    // ── Hedging-mode order fills ──────────────────────────────────────────────
    private void CloseHedgePositionFromOrder(
        HedgePosition position,
        decimal closePrice,
        DateTime timestamp,
        long? orderId,
        BrokerCostAllocation? brokerAllocation = null,
        bool publishTrade = true,
        AuthoritativeBrokerCloseEconomics? brokerEconomics = null)
    {
        // This closes the position's full quantity at closePrice.
        decimal contractSize = GetContractSize(position.Symbol);

        // Without a supplied allocation, one is built for the whole position on the closing side,
        // where closing a long counts as a sell; a null orderId becomes 0.
        BrokerCostAllocation broker = brokerAllocation
            ?? CreateBrokerAllocationForLocalMeaning(
                position.Symbol,
                position.Quantity,
                closePrice,
                !position.IsLong,
                timestamp,
                orderId.GetValueOrDefault(),
                true,
                "local_fill");

        NativeHedgeCloseAccounting accounting =
            NativeEngine.CloseHedgePosition(
                position.EntryPrice,
                closePrice,
                position.Quantity,
                contractSize,
                GetLeverage(position.Symbol),
                broker.Quote.SourceAmount,
                position.IsLong);

        // Swap is adjusted only when broker economics are given; otherwise it is zero.
        decimal swapAdjustment =
            brokerEconomics?.SwapAdjustment ?? decimal.Zero;
        // The realized and account PnL are resolved from the native result, using the broker's
        // gross profit when economics are supplied.
        var (realizedPnl, accountPnl) = ResolveHedgeCloseResult(
            position,
            position.Quantity,
            accounting,
            broker.Quote.SourceAmount,
            timestamp,
            broker.AccountAmount,
            brokerEconomics?.GrossProfit,
            swapAdjustment,
            closePrice);

        Trade? closedTrade = null;

        // If no open trade is stored for the position, the position is still closed but no trade
        // is replaced or published.
        if (cqz.TryGetValue(position.Id, out Trade? existingTrade))
        {
            // Create completed trade with actual close price
            closedTrade = existingTrade.Close(
                closePrice, timestamp, realizedPnl, orderId, accountPnl);
            // This close's reporting-currency commission and swap adjustment are added on top of
            // the amounts already accrued on the trade.
            closedTrade = closedTrade with
            {
                CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + broker.ReportingAmount,
                Swap = closedTrade.Swap + swapAdjustment,
                SwapReportingCurrency = closedTrade.SwapReportingCurrency + ConvertAccountAmountToReporting(position.Symbol, swapAdjustment, timestamp)
            };
            ReplaceTrade(existingTrade, closedTrade);
        }

        // The stored trade entry is removed whether or not one existed, so no stale entry survives
        // the close.
        cqz.Remove(position.Id);
        RecalculateSymbolState(position.Symbol);

        coz.CloseHedgePosition(position.Id);
        RecordConversionQuote(position.Symbol, broker.Quote);
        // The closure is recorded by the calendar date of the timestamp.
        RecordHedgeClosure(position.Symbol, timestamp.Date, position.Id);

        // Publish the completed trade event
        if (closedTrade != null && publishTrade)
            PublishTradeEvent(new TradeEvent(closedTrade, false, null));
    }

    /// <summary>
    /// This handles strict partial reductions only; a full-size reduction must go through
    /// CloseHedgePositionFromOrder.
    /// </summary>
    private void ReduceHedgePositionFromOrder(
        HedgePosition position,
        decimal quantity,
        decimal closePrice,
        DateTime timestamp,
        long? orderId,
        BrokerCostAllocation? brokerAllocation = null,
        bool publishTrades = true,
        AuthoritativeBrokerCloseEconomics? brokerEconomics = null)
    {
        // The quantity must be strictly between zero and the position size; zero, negative or
        // full-size quantities throw.
        if (quantity <= decimal.Zero || quantity >= position.Quantity)
            throw new ArgumentOutOfRangeException(nameof(quantity));

        BrokerCostAllocation broker = brokerAllocation
            ?? CreateBrokerAllocationForLocalMeaning(
                position.Symbol,
                quantity,
                closePrice,
                !position.IsLong,
                timestamp,
                orderId.GetValueOrDefault(),
                true,
                "local_fill");

        NativeHedgeCloseAccounting accounting =
            NativeEngine.CloseHedgePosition(
                position.EntryPrice,
                closePrice,
                quantity,
                GetContractSize(position.Symbol),
                GetLeverage(position.Symbol),
                broker.Quote.SourceAmount,
                position.IsLong);

        // The stored trade must be open and match the position's symbol, direction, entry price
        // and quantity, or the reduction is refused with InvalidDataException before anything is
        // changed.
        if (!cqz.TryGetValue(position.Id, out Trade? existingTrade)
            || existingTrade.Symbol != position.Symbol
            || existingTrade.Direction != position.Direction
            || existingTrade.EntryPrice != position.EntryPrice
            || existingTrade.Quantity != position.Quantity
            || !existingTrade.IsOpen)
        {
            throw new InvalidDataException(
                $"Open trade for hedge position {position.Id} is missing or does not match the position being reduced.");
        }

        // Costs and excursions are split in proportion to the closed share; for example, reducing
        // a position of 4 by 1 gives 0.25, so a commission of 8 splits into 2 closed and 6
        // remaining.
        decimal closedFraction = quantity / position.Quantity;
        decimal closedCommission = existingTrade.Commission * closedFraction;
        decimal closedFavorableExcursion =
            existingTrade.MaxFavorableExcursion * closedFraction;
        decimal closedAdverseExcursion =
            existingTrade.MaxAdverseExcursion * closedFraction;

        decimal swapAdjustment =
            brokerEconomics?.SwapAdjustment ?? decimal.Zero;
        var (realizedPnl, accountPnl) = ResolveHedgeCloseResult(
            position,
            quantity,
            accounting,
            broker.Quote.SourceAmount,
            timestamp,
            broker.AccountAmount,
            brokerEconomics?.GrossProfit,
            swapAdjustment,
            closePrice);

        // The closed part is a new trade at the reduced quantity, inheriting entry data and
        // proportional costs, and is then closed at closePrice.
        Trade closedTrade = new Trade(
            existingTrade.Symbol,
            existingTrade.Direction,
            existingTrade.EntryTime,
            existingTrade.EntryPrice,
            quantity,
            existingTrade.ContractSize)
        {
            EntryOrderId = existingTrade.EntryOrderId,
            Tag = existingTrade.Tag,
            Commission = closedCommission,
            CommissionReportingCurrency =
                existingTrade.CommissionReportingCurrency * closedFraction,
            Swap = existingTrade.Swap * closedFraction,
            SwapReportingCurrency =
                existingTrade.SwapReportingCurrency * closedFraction,
            MaxFavorableExcursion = closedFavorableExcursion,
            MaxAdverseExcursion = closedAdverseExcursion
        }.Close(closePrice, timestamp, realizedPnl, orderId, accountPnl);

        closedTrade = closedTrade with
        {
            CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + broker.ReportingAmount,
            Swap = closedTrade.Swap + swapAdjustment,
            SwapReportingCurrency = closedTrade.SwapReportingCurrency + ConvertAccountAmountToReporting(position.Symbol, swapAdjustment, timestamp)
        };

        // The remaining trade keeps the original minus the closed share, so the closed and
        // remaining amounts add back up to the original totals.
        Trade remainingTrade = existingTrade with
        {
            Quantity = position.Quantity - quantity,
            Commission = existingTrade.Commission - closedCommission,
            CommissionReportingCurrency =
                existingTrade.CommissionReportingCurrency
                - existingTrade.CommissionReportingCurrency * closedFraction,
            Swap = existingTrade.Swap - existingTrade.Swap * closedFraction,
            SwapReportingCurrency =
                existingTrade.SwapReportingCurrency
                - existingTrade.SwapReportingCurrency * closedFraction,
            MaxFavorableExcursion =
                existingTrade.MaxFavorableExcursion - closedFavorableExcursion,
            MaxAdverseExcursion =
                existingTrade.MaxAdverseExcursion - closedAdverseExcursion
        };

        // The ledger is reduced first, then the stored trade is swapped for the remainder, the
        // closed part is registered, and the cqz entry is pointed at the remainder.
        coz.ReduceHedgePosition(position.Id, quantity);
        ReplaceTrade(existingTrade, remainingTrade);
        RegisterTrade(closedTrade);
        cqz[position.Id] = remainingTrade; // keyed by ledger position Id
        RecordConversionQuote(position.Symbol, broker.Quote);
        RecalculateSymbolState(position.Symbol);

        // The closed part is published as closed, then the remainder as still open.
        if (publishTrades)
        {
            PublishTradeEvent(new TradeEvent(closedTrade, false, null));
            PublishTradeEvent(new TradeEvent(remainingTrade, true, null));
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void RejectOrder(Order order, string reason, DateTime timestamp)
    {
        // On rejection, the order is released, its cqs entry dropped, and the rejected form
        // recorded and published with the order's status.
        ReleaseOrder(order, false);
        cqs.Remove(order.Id);

        Order rejected = order.Reject(reason, timestamp);
        RecordAuthoritativeOrder(order.Id, rejected);
        PublishOrderEvent(new OrderEvent(rejected, order.Status));
    }
}
