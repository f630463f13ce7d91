/*
 * Applies one fill, either authoritative from a broker or simulated, to a pending order and
 * returns the resulting trade and order events. Authoritative fills are keyed by broker identity
 * and stored with a request fingerprint, so an identical repeat returns the stored result and a
 * conflicting repeat throws. After validating mode, time, quantity and price, FIFO symbols are
 * passed to ApplyFifoFill. For netting symbols, NativeEngine classifies the position transition,
 * and the switch splits commission, swap and excursions between the closed and open trade records.
 * Writes to the order, position and trade maps happen only after that switch completes.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using NativePositionTransitionKind = WELVORO.Engine.Native.NativePositionTransitionKind;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Order management system for handling orders and fills.
/// Single Account, Multi-Symbol design (Netting).
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Returns null when the order id is unknown or when a non-authoritative fill is rejected.
    /// Invalid input throws instead.
    /// </summary>
    private AuthoritativeBrokerFillResult? ApplyAuthoritativeBrokerFillCore(
        AuthoritativeBrokerFillIdentity identity,
        long orderId,
        decimal rawFillQuantity,
        decimal executionPrice,
        DateTime executionTimeUtc,
        bool isAuthoritative,
        BrokerCloseEconomicsSource closeEconomicsSource =
            BrokerCloseEconomicsSource.BrokerDeal,
        bool isBackfill = false)
    {
        // Taken together, these two checks require isAuthoritative to equal csc, so each execution
        // mode accepts only its own kind of fill.
        if (isAuthoritative && !csc)
            throw new InvalidOperationException(
                "Authoritative broker fill is not allowed in the current execution mode.");
        if (!isAuthoritative && csc)
            throw new InvalidOperationException(
                "Non-authoritative fill is not allowed in the current execution mode.");

        if (executionTimeUtc == default || executionTimeUtc.Kind != DateTimeKind.Utc)
            throw new InvalidDataException("Fill execution time must be a non-default UTC timestamp.");

        // The fingerprint captures the caller's timestamp before ValidateExecutionTimeUtc may
        // replace it below. Replay matching therefore compares the values exactly as they were
        // requested.
        var requestFingerprint = new BrokerFillRequestFingerprint(
            orderId,
            rawFillQuantity,
            executionPrice,
            executionTimeUtc);

        if (isAuthoritative)
        {
            ValidateFillIdentity(identity);
            // cqp holds the entry recorded for each authoritative identity. A different
            // fingerprint throws, and an entry without a Result also throws, so an identity is
            // never applied twice.
            if (cqp.TryGetValue(identity, out var existing))
            {
                if (!Equals(existing.Fingerprint, requestFingerprint))
                    throw new InvalidDataException(
                        $"Existing authoritative fill identity {identity.Source}:{identity.AccountIdentity}:{identity.DealIdentity} has conflicting cumulative value.");
                return existing.Result ?? throw new InvalidOperationException(
                    $"Authoritative fill identity {identity.Source}:{identity.AccountIdentity}:{identity.DealIdentity} is already processing or completed without a result.");
            }
        }

        // An unknown order returns null before quantity and price are checked, so a bad quantity
        // for an unknown order yields null rather than an exception.
        if (!cpd.TryGetValue(orderId, out var order))
            return null;

        if (isAuthoritative)
            PrepareAuthoritativeSymbol(order.Symbol);

        if (rawFillQuantity <= decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(rawFillQuantity), "Fill quantity must be positive.");
        if (executionPrice <= decimal.Zero)
            throw new ArgumentOutOfRangeException(nameof(executionPrice), "Fill price must be positive.");
        // A fill equal to the remaining quantity is accepted. Only a fill larger than the
        // remainder is refused.
        if (rawFillQuantity > order.RemainingQuantity)
            throw new InvalidDataException(
                $"Authoritative fill quantity {rawFillQuantity} exceeds remaining order quantity {order.RemainingQuantity} for order {orderId}.");

        executionTimeUtc = ValidateExecutionTimeUtc(order, executionTimeUtc);

        // cqs holds the last fill time of orders that are still partially filled. A fill at the
        // same instant is allowed, but a strictly earlier one throws.
        if (cqs.TryGetValue(orderId, out var lastFillTimeUtc) && executionTimeUtc < lastFillTimeUtc)
            throw new InvalidDataException(
                $"Fill for order {orderId} at {executionTimeUtc:O} precedes the previous fill at {lastFillTimeUtc:O}.");

        if (!isAuthoritative)
        {
            // cru is advanced before validation, so a simulated fill that is then rejected still
            // moves it forward.
            cru = executionTimeUtc;
            if (!TryValidateFillTime(order, executionTimeUtc, out var rejectionReason) ||
                !TryValidateFillPrice(order, rawFillQuantity, executionPrice, out rejectionReason))
            {
                // A rejected simulated fill marks the order rejected and returns null without
                // touching position or trade state.
                RejectOrder(order, rejectionReason, executionTimeUtc);
                return null;
            }
        }

        var filledOrder = order.PartialFill(executionPrice, rawFillQuantity, executionTimeUtc);
        if (isBackfill)
            filledOrder = MarkAsBackfill(filledOrder, executionTimeUtc);

        // FIFO symbols leave here, and none of the netting logic below runs for them.
        if (GetAccountingMode(order.Symbol) == PositionAccountingMode.FIFO)
        {
            if (isAuthoritative && order.Intent != OrderIntent.None)
                throw new InvalidDataException("Authoritative FIFO fill does not support an explicit order intent.");
            return ApplyFifoFill(
                identity,
                requestFingerprint,
                order,
                filledOrder,
                rawFillQuantity,
                executionPrice,
                executionTimeUtc,
                isAuthoritative);
        }

        var previousStatus = order.Status;
        // The sign follows the side of the order. For example, selling 2 gives -2, which the
        // native transition adds to the existing signed quantity.
        var signedQuantity = order.IsBuy ? rawFillQuantity : -rawFillQuantity;
        var existingPosition = coz.GetPosition(order.Symbol);
        var economics = CalculateFillEconomics(
            order.Symbol,
            rawFillQuantity,
            executionPrice,
            order.IsBuy,
            executionTimeUtc,
            order.Id,
            filledOrder.Status == OrderStatus.Filled,
            "OrderFill");
        var fillQuote = economics.Quote;
        var quoteSourceAmount = fillQuote.SourceAmount;
        // Commission starts as the account-currency amount and is later overwritten with the
        // converted value from the position economics.
        var commission = economics.AccountAmount;

        var nativeTransition = NativeEngine.CalculateNettingPositionTransition(
            existingPosition.Quantity,
            existingPosition.AveragePrice,
            signedQuantity,
            executionPrice,
            GetLeverage(order.Symbol),
            quoteSourceAmount,
            GetContractSize(order.Symbol));

        var transitionKind = nativeTransition.TransitionKind;
        // Under BrokerDeal close economics, an authoritative netting fill cannot reduce, close or
        // flip the position here. In practice that leaves only Increase able to reach the switch.
        if (isAuthoritative &&
            closeEconomicsSource == BrokerCloseEconomicsSource.BrokerDeal &&
            transitionKind is NativePositionTransitionKind.Reduce
                or NativePositionTransitionKind.Close
                or NativePositionTransitionKind.Flip)
        {
            throw new InvalidDataException(
                $"Broker deal close economics cannot be applied to a {transitionKind} position transition.");
        }

        var realizedPnl = ConvertProfitToAccount(order.Symbol, nativeTransition.RealizedPnl, executionTimeUtc);
        var positionEconomics = CalculatePositionEconomics(
            order.Symbol,
            nativeTransition,
            Math.Abs(existingPosition.Quantity),
            executionPrice,
            executionTimeUtc,
            commission,
            null);
        commission = positionEconomics.ConvertedCommission;

        // The final flag is true only when the resulting position is non-zero and on the order's
        // own side, meaning the order opened, grew or flipped into the position.
        var positionEntry = CapturePositionEntry(
            order,
            filledOrder.FillPrice ?? executionPrice,
            nativeTransition.NewSignedQuantity != decimal.Zero &&
            nativeTransition.NewSignedQuantity > decimal.Zero == order.IsBuy);
        // cpl maps each symbol to its active trade. A missing entry leaves existingTrade null, and
        // the Ensure checks below reject that for a non-flat position.
        cpl.TryGetValue(order.Symbol, out var existingTrade);
        Trade? closedTrade = null;
        Trade? openTrade = null;
        var replacesExistingTrade = false;

        switch (nativeTransition.TransitionKind)
        {
            case NativePositionTransitionKind.Increase:
                // Adding to an open position merges into the active trade. Quantity and average
                // entry come from the native transition, while commissions accumulate.
                if (!existingPosition.IsFlat)
                {
                    EnsureActiveTradeMatchesPosition(existingTrade, existingPosition, order.Symbol);
                    openTrade = existingTrade! with
                    {
                        Quantity = Math.Abs(nativeTransition.NewSignedQuantity),
                        EntryPrice = nativeTransition.NewAveragePrice,
                        Commission = existingTrade.Commission + commission,
                        CommissionReportingCurrency = existingTrade.CommissionReportingCurrency + economics.ReportingAmount
                    };
                    replacesExistingTrade = true;
                }
                else
                {
                    // A flat position must have no active trade. Otherwise the trade map and the
                    // position disagree.
                    if (existingTrade is not null)
                        throw new InvalidDataException(
                            $"Active trade exists for flat position on {order.Symbol}.");
                    openTrade = CreateOpenTrade(
                        order,
                        nativeTransition.NewSignedQuantity,
                        nativeTransition.NewAveragePrice,
                        executionTimeUtc,
                        commission,
                        economics.ReportingAmount);
                }
                break;

            case NativePositionTransitionKind.Reduce:
            {
                EnsureActiveTradeMatchesPosition(existingTrade, existingPosition, order.Symbol);
                var reducedTrade = existingTrade!;
                // A reduction must close more than zero but less than the whole trade, because
                // whole-trade closes are expected to arrive as Close.
                if (nativeTransition.ClosedQuantity <= decimal.Zero)
                    throw new InvalidDataException("Reducing position transition closed no quantity.");
                if (nativeTransition.ClosedQuantity >= reducedTrade.Quantity)
                    throw new InvalidDataException("Reducing position transition closed the whole active trade.");

                // Costs and excursions are split pro rata. For example, with trade quantity 4,
                // closed quantity 1 and commission 8, the share is 0.25, so closed commission is 2
                // and remaining commission is 6.
                var closedShare = nativeTransition.ClosedQuantity / reducedTrade.Quantity;
                var closedCommission = reducedTrade.Commission * nativeTransition.ClosedQuantity / reducedTrade.Quantity;
                var remainingCommission = reducedTrade.Commission - closedCommission;
                var closedCommissionReporting = reducedTrade.CommissionReportingCurrency * closedShare;
                var closedSwap = reducedTrade.Swap * closedShare;
                var closedSwapReporting = reducedTrade.SwapReportingCurrency * closedShare;
                var closedMaxFavorableExcursion = reducedTrade.MaxFavorableExcursion * closedShare;
                var closedMaxAdverseExcursion = reducedTrade.MaxAdverseExcursion * closedShare;

                // The closed slice inherits the entry data of the trade and then receives this
                // fill's whole commission through Close. The reporting-currency part of the fill
                // commission is added just after.
                closedTrade = new Trade(
                    reducedTrade.Symbol,
                    reducedTrade.Direction,
                    reducedTrade.EntryTime,
                    reducedTrade.EntryPrice,
                    nativeTransition.ClosedQuantity,
                    reducedTrade.ContractSize)
                {
                    EntryOrderId = reducedTrade.EntryOrderId,
                    Tag = reducedTrade.Tag,
                    Commission = closedCommission,
                    CommissionReportingCurrency = closedCommissionReporting,
                    Swap = closedSwap,
                    SwapReportingCurrency = closedSwapReporting,
                    MaxFavorableExcursion = closedMaxFavorableExcursion,
                    MaxAdverseExcursion = closedMaxAdverseExcursion
                }.Close(executionPrice, executionTimeUtc, commission, filledOrder.Id, realizedPnl);
                closedTrade = closedTrade with
                {
                    CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + economics.ReportingAmount
                };

                // The remaining trade keeps its entry time and price and carries whatever is left
                // after the closed share is subtracted.
                openTrade = reducedTrade with
                {
                    Quantity = Math.Abs(nativeTransition.NewSignedQuantity),
                    Commission = remainingCommission,
                    CommissionReportingCurrency = reducedTrade.CommissionReportingCurrency - closedCommissionReporting,
                    Swap = reducedTrade.Swap - closedSwap,
                    SwapReportingCurrency = reducedTrade.SwapReportingCurrency - closedSwapReporting,
                    MaxFavorableExcursion = reducedTrade.MaxFavorableExcursion - closedMaxFavorableExcursion,
                    MaxAdverseExcursion = reducedTrade.MaxAdverseExcursion - closedMaxAdverseExcursion
                };
                replacesExistingTrade = true;
                break;
            }

            case NativePositionTransitionKind.Close:
                EnsureActiveTradeMatchesPosition(existingTrade, existingPosition, order.Symbol);
                // On a full close, the entire active trade closes and carries the whole commission
                // of this fill.
                closedTrade = existingTrade!.Close(executionPrice, executionTimeUtc, commission, filledOrder.Id, realizedPnl);
                closedTrade = closedTrade with
                {
                    CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + economics.ReportingAmount
                };
                break;

            case NativePositionTransitionKind.Flip:
            {
                EnsureActiveTradeMatchesPosition(existingTrade, existingPosition, order.Symbol);
                // A flip allocates commission by quantity. For example, long 3 then sell 5 gives
                // closed 3 and new -2, a total of 5. A commission of 10 then splits into 6 closing
                // and 4 opening.
                var totalQuantity = nativeTransition.ClosedQuantity + Math.Abs(nativeTransition.NewSignedQuantity);
                if (totalQuantity <= decimal.Zero)
                    throw new InvalidDataException("Flip position transition has no quantity to allocate.");

                var closingCommission = commission * nativeTransition.ClosedQuantity / totalQuantity;
                var closingReportingCommission = economics.ReportingAmount * nativeTransition.ClosedQuantity / totalQuantity;
                var openingCommission = commission - closingCommission;
                var openingReportingCommission = economics.ReportingAmount - closingReportingCommission;

                closedTrade = existingTrade!.Close(executionPrice, executionTimeUtc, closingCommission, filledOrder.Id, realizedPnl);
                closedTrade = closedTrade with
                {
                    CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + closingReportingCommission
                };
                openTrade = CreateOpenTrade(
                    order,
                    nativeTransition.NewSignedQuantity,
                    nativeTransition.NewAveragePrice,
                    executionTimeUtc,
                    openingCommission,
                    openingReportingCommission);
                break;
            }

            default:
                throw new InvalidDataException(
                    $"Unexpected position transition {nativeTransition.TransitionKind} for order {orderId}.");
        }

        // Order bookkeeping runs first. The filled order replaces the pending one, and it is
        // tracked again only while some quantity remains.
        UpdatePendingOrder(order, filledOrder.Status == OrderStatus.PartiallyFilled);
        ReplaceOrder(order.Id, filledOrder);
        if (filledOrder.Status == OrderStatus.PartiallyFilled)
            TrackPartiallyFilledOrder(filledOrder);

        // The position is overwritten with the signed quantity and average price computed by the
        // native transition.
        coz.SetPosition(order.Symbol, nativeTransition.NewSignedQuantity, nativeTransition.NewAveragePrice);
        ApplyPositionEconomics(order.Symbol, positionEconomics);
        UpdatePositionEntry(
            order.Symbol,
            nativeTransition.NewSignedQuantity > decimal.Zero,
            executionTimeUtc,
            positionEntry,
            null);

        // A reduction records the closed slice as a new trade, because the existing record is
        // replaced by the remaining trade below. Close and Flip instead replace the existing
        // record with its closed form.
        if (closedTrade is not null)
        {
            if (nativeTransition.TransitionKind == NativePositionTransitionKind.Reduce)
                AddTrade(closedTrade);
            else
                ReplaceTrade(existingTrade!, closedTrade);
        }

        // The open trade becomes the symbol's active trade. When none remains, as after Close, the
        // symbol's active-trade entry is removed.
        if (openTrade is not null)
        {
            if (!replacesExistingTrade)
                AddTrade(openTrade);
            else
                ReplaceTrade(existingTrade!, openTrade);
            cpl[order.Symbol] = openTrade;
        }
        else
        {
            cpl.Remove(order.Symbol);
        }

        InvalidateSymbolState(order.Symbol);
        RecordFillQuote(order.Symbol, economics.Quote);

        // The fill time is stored and then dropped once the order is fully filled, so cqs only
        // ever holds orders that are still open.
        cqs[orderId] = executionTimeUtc;
        if (filledOrder.Status == OrderStatus.Filled)
            cqs.Remove(orderId);

        // The closed-trade event is listed before the opened-trade event. This matches the order
        // in which a flip closes and then reopens.
        var tradeEvents = new List<TradeEvent>(2);
        if (closedTrade is not null)
            tradeEvents.Add(new TradeEvent(closedTrade, false, (BrokerExecutionIdentity?)null));
        if (openTrade is not null)
            tradeEvents.Add(new TradeEvent(openTrade, true, (BrokerExecutionIdentity?)null));

        var authoritativeResult = new AuthoritativeBrokerFillResult(
            tradeEvents.ToArray(),
            new OrderEvent(filledOrder, previousStatus));
        // Only authoritative results are stored under their identity and fingerprint, which lets a
        // repeat of the same fill return this result unchanged.
        if (isAuthoritative)
            StoreAuthoritativeFillResult(identity, requestFingerprint, authoritativeResult);
        return authoritativeResult;
    }
}
