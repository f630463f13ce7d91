/*
 * Applies one broker fill to an order and its hedge position and trade, then returns the resulting
 * trade and order events. For an opening order it either starts a new position and open trade, or
 * adds the fill to the position already tied to the order's id and averages the entry price. For a
 * closing order it resolves the position, splits off a closed slice of its trade in proportion to
 * the fill, and then shrinks or removes the position. The first half only checks and computes; all
 * of its throws come before the second half writes to the order, to coz and to the cqz trade map.
 * Per-symbol updates, the cqs fill time and an optional acknowledgement through ackState follow.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private AuthoritativeBrokerFillResult Apply(
        AuthoritativeBrokerFillIdentity executionIdentity,
        l ackState,
        Order order,
        Order updatedOrder,
        decimal fillQty,
        decimal fillPrice,
        DateTime time,
        bool ackRequiredBeforeReturn)
    {
        var previousStatus = order.Status;

        // Uses the order's recorded fill price when updatedOrder has one, otherwise this fill's
        // price; the last argument is true only for opening orders.
        var accounting = A(
            order,
            updatedOrder.FillPrice ?? fillPrice,
            order.Intent == OrderIntent.Open);
        var account = a(
            order.Symbol,
            fillQty,
            fillPrice,
            order.IsBuy,
            time,
            order.Id,
            updatedOrder.Status == OrderStatus.Filled,
            StringTable.Ma());
        // Capacity two, because a partial close emits both a closed slice and the remaining open
        // trade.
        var tradeEvents = new List<TradeEvent>(2);

        HedgePosition? existing = null;
        HedgePosition? position = null;
        HedgePosition? updated = null;
        Trade? trade = null;
        Trade? updatedTrade = null;
        Trade? closedTrade = null;
        // Each branch below assigns this before it is read in the second half.
        L hedgeAccounting = default!;

        if (order.Intent == OrderIntent.Open)
        {
            // An opening order may have added to at most one position, found by its entry order
            // id. Two matches mean the stored state is inconsistent, so the fill is rejected.
            var matches = b(B(order.Symbol))
                .Where(candidate => candidate.EntryOrderId == order.Id)
                .ToList();
            if (matches.Count > 1)
            {
                throw new InvalidDataException(
                    $"{StringTable.oT()}{order.Id}{StringTable.ot()}");
            }

            // After the count check, this yields either the single match or null.
            existing = matches.SingleOrDefault();

            if (existing is null)
            {
                var direction = order.IsBuy
                    ? TradeDirection.Long : TradeDirection.Short;
                // Used only to compute commission for a fresh position. The real position and its
                // id come later from coz.OpenHedgePosition, so this one holds long.MinValue for
                // its id.
                var provisional = new HedgePosition
                {
                    Id = long.MinValue,
                    Symbol = order.Symbol,
                    Quantity = fillQty,
                    Direction = direction,
                    EntryPrice = fillPrice,
                    EntryTime = time,
                    EntryOrderId = order.Id,
                    Label = order.Label,
                };

                hedgeAccounting = A(
                    provisional,
                    account.Quote.SourceAmount,
                    time,
                    account.AccountAmount,
                    false);
                // The signed quantity is negative for sells, so a short entry is recorded with a
                // negative size.
                updatedTrade = A(
                    order,
                    order.IsBuy ? fillQty : -fillQty,
                    fillPrice,
                    time,
                    hedgeAccounting.ConvertedCommission,
                    account.ReportingAmount);
            }
            else
            {
                var direction = order.IsBuy
                    ? TradeDirection.Long : TradeDirection.Short;

                // Adding to a position requires that it matches the order's direction and label,
                // and that cqz holds an open trade with the same symbol, direction, quantity and
                // entry price. Any mismatch throws before anything is written.
                if (existing.Direction != direction ||
                    existing.Label != order.Label ||
                    !cqz.TryGetValue(existing.Id, out trade) ||
                    !trade.IsOpen ||
                    trade.Symbol != existing.Symbol ||
                    trade.Direction != existing.Direction ||
                    trade.Quantity != existing.Quantity ||
                    trade.EntryPrice != existing.EntryPrice)
                {
                    throw new InvalidDataException(
                        $"{StringTable.oU()}{order.Id}{StringTable.ou()}");
                }

                var quantity = existing.Quantity + fillQty;
                // Quantity-weighted average. For example, 2 held at 100 plus a fill of 1 at 103
                // gives a quantity of 3 and an entry of (200 + 103) / 3 = 101.
                var entryPrice = ((existing.EntryPrice * existing.Quantity) +
                    (fillPrice * fillQty)) / quantity;
                updated = existing with
                {
                    Quantity = quantity,
                    EntryPrice = entryPrice,
                };

                hedgeAccounting = A(
                    existing,
                    fillQty,
                    fillPrice,
                    account.Quote.SourceAmount,
                    time,
                    account.AccountAmount);

                updatedTrade = trade with
                {
                    Quantity = quantity,
                    EntryPrice = entryPrice,
                    Commission = trade.Commission + hedgeAccounting.ConvertedCommission,
                    CommissionReportingCurrency =
                        trade.CommissionReportingCurrency + account.ReportingAmount,
                };
            }
        }
        else
        {
            // A reports failure through resolutionError, which becomes the exception message.
            if (A(order, out position, out var resolutionError) is false)
            {
                throw new InvalidDataException(resolutionError);
            }

            // A fill equal to the position quantity closes it fully. A fill above it, or no
            // resolved position, is rejected.
            if (position is null || fillQty > position.Quantity)
            {
                throw new InvalidDataException(
                    $"{StringTable.oV()}{fillQty}{StringTable.ov()}");
            }

            // The same trade-to-position consistency check as for additions, applied to the
            // position being closed.
            if (!cqz.TryGetValue(position.Id, out trade) ||
                !trade.IsOpen ||
                trade.Symbol != position.Symbol ||
                trade.Direction != position.Direction ||
                trade.Quantity != position.Quantity ||
                trade.EntryPrice != position.EntryPrice)
            {
                throw new InvalidDataException(
                    $"{StringTable.oD()}{position.Id}{StringTable.oW()}");
            }

            var closeAccounting = NativeEngine.CloseHedgePosition(
                position.EntryPrice,
                fillPrice,
                fillQty,
                GetContractSize(position.Symbol),
                GetLeverage(position.Symbol),
                account.Quote.SourceAmount,
                position.IsLong);

            hedgeAccounting = A(
                position,
                fillQty,
                fillPrice,
                closeAccounting,
                account.Quote.SourceAmount,
                time,
                account.AccountAmount,
                null,
                0m);

            // Accrued commission, swap and excursions move to the closed slice in proportion to
            // the fill. For example, closing 1 of 4 with a commission of 8 gives a share of 0.25,
            // so 2 goes to the closed slice and 6 stays on the trade.
            var share = fillQty / position.Quantity;
            var commission = trade.Commission * share;
            var commissionReporting = trade.CommissionReportingCurrency * share;
            var swap = trade.Swap * share;
            var swapReporting = trade.SwapReportingCurrency * share;
            var mfe = trade.MaxFavorableExcursion * share;
            var mae = trade.MaxAdverseExcursion * share;

            closedTrade = new Trade(
                trade.Symbol,
                trade.Direction,
                trade.EntryTime,
                trade.EntryPrice,
                fillQty,
                trade.ContractSize)
            {
                EntryOrderId = trade.EntryOrderId,
                Tag = trade.Tag,
                Commission = commission,
                CommissionReportingCurrency = commissionReporting,
                Swap = swap,
                SwapReportingCurrency = swapReporting,
                MaxFavorableExcursion = mfe,
                MaxAdverseExcursion = mae,
            }.Close(
                fillPrice,
                time,
                hedgeAccounting.ConvertedCommission,
                updatedOrder.Id,
                hedgeAccounting.ConvertedRealizedPnl);
            // On top of the carried share, the closed slice's reporting-currency commission gets
            // this fill's own reporting amount added.
            closedTrade = closedTrade with
            {
                CommissionReportingCurrency =
                    closedTrade.CommissionReportingCurrency + account.ReportingAmount,
            };

            // A partial close leaves the remainder on updatedTrade. On a full close updatedTrade
            // stays null, and that null selects the full-close branch further down.
            if (fillQty < position.Quantity)
            {
                updatedTrade = trade with
                {
                    Quantity = position.Quantity - fillQty,
                    Commission = trade.Commission - commission,
                    CommissionReportingCurrency =
                        trade.CommissionReportingCurrency - commissionReporting,
                    Swap = trade.Swap - swap,
                    SwapReportingCurrency =
                        trade.SwapReportingCurrency - swapReporting,
                    MaxFavorableExcursion = trade.MaxFavorableExcursion - mfe,
                    MaxAdverseExcursion = trade.MaxAdverseExcursion - mae,
                };
            }
        }

        // The order record is updated before the positions and trades, and only partially filled
        // orders are passed to c.
        A(order, updatedOrder.Status == OrderStatus.FilledPartial);
        A(order.Id, updatedOrder);

        if (updatedOrder.Status == OrderStatus.FilledPartial)
        {
            c(updatedOrder);
        }

        if (order.Intent == OrderIntent.Open)
        {
            if (existing is null)
            {
                var direction = order.IsBuy
                    ? TradeDirection.Long : TradeDirection.Short;
                var opened = coz.OpenHedgePosition(
                    order.Symbol,
                    fillQty,
                    fillPrice,
                    time,
                    direction,
                    order.Id,
                    order.Label);

                A(opened, hedgeAccounting);
                B(updatedTrade!);
                // The open trade is stored under the id that coz assigned, not under the
                // provisional id.
                cqz[opened.Id] = updatedTrade!;
                A(order.Symbol, opened.IsLong, time, accounting, opened.Id);

                tradeEvents.Add(new TradeEvent(updatedTrade!, true, null));
            }
            else
            {
                coz.ReplaceHedgePosition(updated!);
                a(updated!, hedgeAccounting);
                A(trade!, updatedTrade!);
                cqz[updated!.Id] = updatedTrade!;
                A(order.Symbol, updated.IsLong, time, accounting, updated.Id);

                tradeEvents.Add(new TradeEvent(updatedTrade!, true, null));
            }
        }
        else
        {
            // The close accounting is passed to B on both the partial and the full path.
            B(position!, hedgeAccounting);

            if (updatedTrade is not null)
            {
                coz.ReduceHedgePosition(position!.Id, fillQty);
                A(trade!, updatedTrade);
                B(closedTrade!);
                cqz[position.Id] = updatedTrade;
            }
            else
            {
                // A full close removes the position's entries from cqz and cqw, so no open trade
                // remains keyed to that id.
                coz.CloseHedgePosition(position!.Id);
                A(trade!, closedTrade!);
                cqz.Remove(position.Id);
                cqw.Remove(position.Id);
                A(position.Symbol, time.Date, position.Id);
            }

            // The closed slice is always emitted first, followed by the remaining open trade when
            // the close is partial.
            tradeEvents.Add(new TradeEvent(closedTrade!, false, null));

            if (updatedTrade is not null)
            {
                tradeEvents.Add(new TradeEvent(updatedTrade, true, null));
            }
        }

        I(order.Symbol);
        a(order.Symbol, account.Quote);

        // cqs holds the last fill time per order id. The entry is dropped once the order is fully
        // filled, so only orders that are still partially filled keep one.
        cqs[order.Id] = time;

        if (updatedOrder.Status == OrderStatus.Filled)
        {
            cqs.Remove(order.Id);
        }

        var result = new AuthoritativeBrokerFillResult(
            tradeEvents.ToArray(),
            new OrderEvent(updatedOrder, previousStatus));

        // Only when the caller asks for it is the result passed to A with the identity and ack
        // state before returning.
        if (ackRequiredBeforeReturn)
        {
            A(executionIdentity, ackState, result);
        }

        return result;
    }
}
