/*
 * Checks each bar against the stop-loss and take-profit levels set for netting positions and hedge
 * legs, and closes any position whose level the bar touched. Netting protections sit in cqv keyed
 * by symbol, and hedge protections sit in cqw keyed by leg id. Hedge hits are collected first and
 * closed in a second pass, so cqw is not changed while it is being enumerated. Every close builds
 * a market order, tracks and executes it, records the fill, updates coz, clears local defense
 * variance for the symbol and publishes a filled event. Longs are judged on bid prices and shorts
 * on ask prices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager
{
    /// <summary>
    /// Evaluates the single netting protection for the bar's symbol and closes the whole position
    /// at the level, or at the open if the bar gapped through it.
    /// </summary>
    private void CheckProtections(Bar bar)
    {
        // Bars that ShouldEvaluateBar rejects leave the protection untouched, so it is checked
        // again on a later bar.
        if (!ShouldEvaluateBar(bar.Symbol, bar.Timestamp)) return;
        if (!cqv.TryGetValue(bar.Symbol, out var prot)) return;

        var isLong = prot.IsLong;

        // === STEP 1: Check protections BEFORE applying new position's costs ===
        // This prevents protections from stopping out positions on their first bar.

        var pos = coz.GetPosition(bar.Symbol);
        var hasPosition = !pos.IsFlat;

        // Only bars strictly later than the bar the protection was set on are tested.
        if (hasPosition && bar.Timestamp > prot.SetBarTime)
        {
            decimal? execPrice = null;
            string closeTag = StringTable.Ok();

            var dnaBar = BuildDnaBar(bar);
            // Take-profit is tested before stop-loss, so a bar that touches both levels closes at
            // the take-profit.
            if (isLong)
            {
                // TP: limit — Bid.High crosses TP level from below
                if (prot.TakeProfit.HasValue && dnaBar.BidHigh >= prot.TakeProfit.Value)
                {
                    // A gap past the level fills at the better open. With TP 1.1000 and BidOpen
                    // 1.1020, the fill is 1.1020.
                    execPrice = Math.Max(dnaBar.BidOpen, prot.TakeProfit.Value);
                    closeTag = StringTable.Ol();
                }
                // SL: stop — Bid.Low crosses SL level from above
                else if (prot.StopLoss.HasValue && dnaBar.BidLow <= prot.StopLoss.Value)
                {
                    // A gap through the stop fills at the worse open. With SL 1.0950 and BidOpen
                    // 1.0930, the fill is 1.0930.
                    execPrice = Math.Min(dnaBar.BidOpen, prot.StopLoss.Value);
                    closeTag = StringTable.OL();
                }
            }
            else
            {
                // TP: limit — Ask.Low crosses TP level from above
                if (prot.TakeProfit.HasValue && dnaBar.AskLow <= prot.TakeProfit.Value)
                {
                    execPrice = Math.Min(dnaBar.AskOpen, prot.TakeProfit.Value);
                    closeTag = StringTable.Ol();
                }
                // SL: stop — Ask.High crosses SL level from below
                else if (prot.StopLoss.HasValue && dnaBar.AskHigh >= prot.StopLoss.Value)
                {
                    execPrice = Math.Max(dnaBar.AskOpen, prot.StopLoss.Value);
                    closeTag = StringTable.OL();
                }
            }

            // When neither level was touched, the protection stays in place for later bars.
            if (!execPrice.HasValue) return;

            // applySourceSpread is false here, so spread is added only when historical quote
            // execution is required.
            ClosePositionAtPrice(bar.Symbol, pos, execPrice.Value, bar.Timestamp, closeTag, null, false);
            cqv.Remove(bar.Symbol);
            ClearLocalDefenseVariance(bar.Symbol);
        }
    }

    /// <summary>
    /// Does the same hit test for every hedge leg on the bar's symbol, and drops protections whose
    /// leg no longer exists.
    /// </summary>
    private void CheckHedgeProtections(Bar bar)
    {
        if (!ShouldEvaluateBar(bar.Symbol, bar.Timestamp)) return;

        // The loop below only collects results, because removing from cqw during the foreach would
        // break the enumeration.
        var expired = new List<(long Id, decimal Price, string Tag)>();
        foreach (var (legId, prot) in cqw)
        {
            if (prot.Symbol != bar.Symbol) continue;

            if (coz.GetHedgePosition(legId) is null)
            {
                // A zero price marks a leg that is already gone, and the second pass removes it
                // without trading.
                expired.Add((legId, 0m, StringTable.Ok()));
                continue;
            }

            if (bar.Timestamp <= prot.SetBarTime) continue;

            decimal? execPrice = null;
            string closeTag = StringTable.Ok();

            var dnaBar = BuildDnaBar(bar);
            if (prot.IsLong)
            {
                if (prot.TakeProfit.HasValue && dnaBar.BidHigh >= prot.TakeProfit.Value)
                { execPrice = Math.Max(dnaBar.BidOpen, prot.TakeProfit.Value); closeTag = StringTable.Ol(); }
                else if (prot.StopLoss.HasValue && dnaBar.BidLow <= prot.StopLoss.Value)
                { execPrice = Math.Min(dnaBar.BidOpen, prot.StopLoss.Value); closeTag = StringTable.OL(); }
            }
            else
            {
                if (prot.TakeProfit.HasValue && dnaBar.AskLow <= prot.TakeProfit.Value)
                { execPrice = Math.Min(dnaBar.AskOpen, prot.TakeProfit.Value); closeTag = StringTable.Ol(); }
                else if (prot.StopLoss.HasValue && dnaBar.AskHigh >= prot.StopLoss.Value)
                { execPrice = Math.Max(dnaBar.AskOpen, prot.StopLoss.Value); closeTag = StringTable.OL(); }
            }

            if (execPrice.HasValue)
            {
                expired.Add((legId, execPrice.Value, closeTag));
            }
        }

        foreach (var (legId, price, tag) in expired)
        {
            var hedge = coz.GetHedgePosition(legId);
            // Entries with no live leg or with the zero marker are only removed, and no order is
            // sent.
            if (hedge is null || price == 0m)
            {
                cqw.Remove(legId);
                ClearLocalDefenseVariance(bar.Symbol);
                continue;
            }

            var closeDir = hedge.IsLong ? OrderDirection.Sell : OrderDirection.Buy;
            // The settlement is built before the close, from the leg's full quantity at the hit
            // price.
            var settlement = BuildCloseSettlement(hedge.Symbol, hedge.Quantity, price, closeDir == OrderDirection.Buy, bar.Timestamp, 0L, true, StringTable.Ma());
            // The leg id is passed to the market order so the fill refers to this hedge leg.
            var closeOrder = Order.Market(hedge.Symbol, hedge.Quantity, closeDir, bar.Timestamp, OrderIntent.Close, legId) with { Tag = tag };
            TrackOrder(closeOrder);
            var filled = ExecuteOrder(closeOrder, price, bar.Timestamp);
            RecordFill(closeOrder.Id, filled);
            CloseHedgePosition(hedge, price, bar.Timestamp, filled.Id, settlement, true, null);
            cqw.Remove(legId);
            ClearLocalDefenseVariance(bar.Symbol);
            PublishOrder(new OrderEvent(filled, OrderStatus.Filled));
        }
    }

    /// <summary>
    /// Closes all or part of a netting position at a given price. quantity defaults to the full
    /// open size.
    /// </summary>
    private void ClosePositionAtPrice(Symbol symbol, Position position, decimal price, DateTime timestamp, string tag, decimal? quantity = null, bool applySourceSpread = false)
    {
        var closeDir = position.IsLong ? OrderDirection.Sell : OrderDirection.Buy;
        // The price used below may include spread from ResolveExecutionPrice, not just the level
        // passed in.
        price = ResolveExecutionPrice(symbol, price, closeDir, applySourceSpread);

        var openQty = Math.Abs(position.Quantity);
        var closeQty = quantity.GetValueOrDefault(openQty);
        // The quantity must be above zero and no larger than the open size. Zero, negative or
        // oversized requests throw before any order is tracked.
        if (closeQty <= 0m || closeQty > openQty)
        {
            throw new ArgumentOutOfRangeException(StringTable.MZ());
        }

        var settlement = BuildCloseSettlement(symbol, closeQty, price, closeDir == OrderDirection.Buy, timestamp, 0L, true, StringTable.Ma());
        var closeOrder = Order.Market(symbol, closeQty, closeDir, timestamp, OrderIntent.Close) with { Tag = tag };
        TrackOrder(closeOrder);
        var filled = ExecuteOrder(closeOrder, price, timestamp);
        RecordFill(closeOrder.Id, filled);

        // The position is read again and taken as the starting state for the netting transition.
        var before = coz.GetPosition(symbol);
        // A sell fill is negative. Closing a long of 2 with a sell of 2 gives +2 plus -2, which is
        // 0.
        var signedFillQty = filled.IsBuy ? filled.Quantity : -filled.Quantity;
        var transition = NativeEngine.CalculateNettingPositionTransition(
            before.Quantity,
            before.AveragePrice,
            signedFillQty,
            price,
            GetLeverage(symbol),
            settlement.Quote.SourceAmount,
            GetContractSize(symbol));

        coz.SetPosition(symbol, transition.NewSignedQuantity, transition.NewAveragePrice);
        var realized = ApplyRealizedPnl(symbol, transition, Math.Abs(before.Quantity), price, timestamp, settlement.AccountAmount);

        RecordLastQuote(symbol, settlement.Quote);
        // The protection is removed only when the position ends flat. A partial close keeps it.
        if (transition.NewSignedQuantity == 0m)
        {
            cqv.Remove(symbol);
        }

        var trade = BuildTradeRecord(filled, filled, price, timestamp, before, transition, realized, settlement.ReportingAmount);
        ClearLocalDefenseVariance(symbol);
        RecordTrade(trade);
        PublishOrder(new OrderEvent(filled, OrderStatus.Filled));
    }

    /// <summary>
    /// When historical quote execution is required, spread is always applied. Otherwise the base
    /// price is returned unless the caller asks for source spread and the symbol uses the
    /// SourceBidAsk model.
    /// </summary>
    private decimal ResolveExecutionPrice(Symbol symbol, decimal basePrice, OrderDirection direction, bool applySourceSpread)
    {
        if (!HistoricalQuoteExecutionRequired)
        {
            if (!applySourceSpread || GetExecutionSpreadModel(symbol) != ExecutionSpreadModel.SourceBidAsk)
            {
                return basePrice;
            }
        }

        return ApplyExecutionSpread(basePrice, direction, symbol);
    }

    /// <summary>
    /// Returns true only for metals whose UTC historical timestamp is strictly later than the
    /// comparison, with the comparison's trading date open and both timestamps in the same trading
    /// date.
    /// </summary>
    private static bool IsLaterInSameOpenTradingDate(Symbol symbol, DateTime comparisonTimestamp, DateTime historicalTimestamp)
    {
        if (symbol.Market != Market.Metals)
        {
            return false;
        }

        if (historicalTimestamp.Kind != DateTimeKind.Utc || historicalTimestamp <= comparisonTimestamp)
        {
            return false;
        }

        if (!CTraderTradingCalendarRules.IsTradingDateOpen(comparisonTimestamp))
        {
            return false;
        }

        return CTraderTradingCalendarRules.GetTradingDate(historicalTimestamp) == CTraderTradingCalendarRules.GetTradingDate(comparisonTimestamp);
    }
}
