/*
 * Decides whether a backtest order fills on one bar, at what price, and whether it may be
 * submitted or executed at a given time. ProcessOrderOnBar first drops orders submitted after the
 * bar, then applies CanSubmitOrder, a late-market-order check and an optional position-conflict
 * check. It then prices the order: market orders from the bid or ask open plus slippage, and stop,
 * stop-limit and limit orders through GetPendingOrderFill, which delegates to NativeEngine.
 * Finally it runs a margin check and passes the price to B. The price helpers round to tick only
 * when rounding is enabled and the symbol's pricing in cps is not fixed. The checks read shared
 * lookups (crb, csd, cqt, cps), the freeze flag crr, the index universe and the equity session
 * calendar.
 */
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Backtest order execution engine that simulates pending-order fills and market execution.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    private void ProcessOrderOnBar(Order order, Bar bar, DateTime? signalTime, bool checkPositionConflict = false)
    {
        decimal? fillPrice = null; // Order fill price if filled, to record in tradeblotter. Null if no fill.
        NativeOrderFillDecision decision;
        decimal spread = G(order.Symbol);
        // Quotes count as present when the bar carries source bid/ask, or when b holds for the
        // symbol and its spread is positive; a zero spread without source quotes gives false.
        bool hasQuotes = bar.SourceBidAsk.HasValue || (b(order.Symbol) && spread > 0m);
        var quote = A(bar);
        decimal bidOpen = quote.BidOpen;
        decimal askOpen = quote.AskOpen;
        decimal bidHigh = quote.BidHigh;
        decimal askHigh = quote.AskHigh;
        decimal bidLow = quote.BidLow;
        decimal askLow = quote.AskLow;
        // An order submitted after this bar is not evaluated on it; it returns with no rejection,
        // so it stays available for later bars.
        if (order.SubmittedTime > bar.Timestamp)
        {
            return;
        }

        // Only market orders are passed to A with the reason; pending orders return silently so
        // they can be evaluated again on later bars.
        if (!CanSubmitOrder(order, bar.Timestamp, out string reason))
        {
            if (order.Type == OrderType.Market)
            {
                A(order, reason, bar.Timestamp);
            }
            return;
        }

        // Applies to a market order evaluated on a bar other than its signal bar when A(symbol,
        // signal, bar) is false. Unless cse exists and returns true for this bar, the order is
        // rejected. For example, a signal at 09:30 evaluated on a 09:45 bar reports "15 minutes
        // later".
        if (order.Type == OrderType.Market &&
            signalTime.HasValue &&
            bar.Timestamp != signalTime.Value &&
            !A(order.Symbol, signalTime.Value, bar.Timestamp))
        {
            double minutes = (bar.Timestamp - signalTime.Value).TotalMinutes;
            if (cse == null || !cse(order.Symbol, bar.Timestamp))
            {
                string message = $"Market order signalled at {signalTime.Value:yyyy-MM-dd HH:mm} could not be filled " +
                                 $"{minutes:0.##} minutes later at {bar.Timestamp:yyyy-MM-dd HH:mm}.";
                A(order, message, bar.Timestamp);
                return;
            }
        }

        // The position conflict test runs only when the caller requests it. The position is read
        // only to word the message.
        if (checkPositionConflict)
        {
            var position = coz.GetPosition(order.Symbol);
            if (A(order, default(decimal?)))
            {
                string positionState = position.IsFlat ? "flat" : position.IsLong ? "long" : "short";
                string message = $"Order direction {order.Direction} conflicts with the current position ({positionState}).";
                A(order, message, bar.Timestamp);
                return;
            }
        }

        switch (order.Type)
        {
            case OrderType.Market:
                // Buys start from the ask open and sells from the bid open, so the spread is
                // already inside the price before slippage is added.
                fillPrice = ApplyMarketSlippage(order.IsBuy ? askOpen : bidOpen, order.Direction, order.Symbol);
                break;

            case OrderType.Stop:
            case OrderType.StopLimit:
                // Stop and stop-limit orders pass false for hasExtremeQuotes, while limit orders
                // pass hasQuotes for both flags.
                decision = GetPendingOrderFill(order, bar, false, hasQuotes, bidOpen, askOpen, bidHigh, askHigh, bidLow, askLow);
                // When the stop triggers on this bar, the order is replaced by the instance
                // returned from a, so the later margin check and fill use that instance.
                if (decision.StopTriggered && order.Status != OrderStatus.Triggered)
                {
                    order = a(order, bar.Timestamp);
                }
                fillPrice = decision.HasFill ? decision.FillPrice : null;
                break;

            case OrderType.Limit:
                decision = GetPendingOrderFill(order, bar, hasQuotes, hasQuotes, bidOpen, askOpen, bidHigh, askHigh, bidLow, askLow);
                fillPrice = decision.HasFill ? decision.FillPrice : null;
                break;
        }

        // No fill at any price in OHLC range
        if (!fillPrice.HasValue)
        {
            return;
        }

        // The margin check runs only when D holds for the symbol. It comes after pricing because
        // it needs the fill price.
        if (D(order.Symbol) && !HasSufficientMargin(order, fillPrice.Value, out string marginReason))
        {
            A(order, marginReason, bar.Timestamp);
            return;
        }

        B(order, fillPrice.Value, bar.Timestamp);
    }

    /// <summary>
    /// Sends the spread G, the value f, the buy flag, the b flag, the tick size and the fixed-price
    /// flag to the native engine, then rounds to tick unless rounding is off or the price is fixed.
    /// </summary>
    private decimal ApplySpreadAndSlippage(decimal price, OrderDirection direction, Symbol symbol)
    {
        bool roundToTick = GetRoundPricesToTick(symbol);
        decimal tickSize = GetTickSize(symbol, price);
        // Whenever rounding is off, isFixedPrice is false, whatever cps records for the symbol.
        bool isFixedPrice = roundToTick &&
                            cps.TryGetValue(symbol, out var pricing) &&
                            pricing.IsFixed;
        decimal adjusted = NativeEngine.ApplySpreadSlippage(
            price,
            G(symbol),
            f(symbol),
            direction == OrderDirection.Buy,
            b(symbol),
            tickSize,
            isFixedPrice);
        if (!roundToTick || isFixedPrice)
        {
            return adjusted;
        }

        return RoundPriceToTick(symbol, adjusted);
    }
    
    /// <summary>
    /// Validates whether an order can be submitted based on order registration, submission freezes,
    /// index universe membership, trading sessions and symbol execution sessions.
    /// </summary>
    /// <param name="order">Backtest order to validate</param>
    /// <param name="time">Current backtest timestamp</param>
    /// <param name="reason">Validation error or rejection message</param>
    /// <returns>True when the order satisfies all backtest submission constraints; otherwise, false.</returns>
    private bool CanSubmitOrder(Order order, DateTime time, out string reason)
    {
        BacktestExecutionSession? session;
        reason = string.Empty;
        // A rejection here needs a registered entry for the order Id. An order with no entry skips
        // this check.
        if (crb.TryGetValue(order.Id, out long registeredId) && b(order) != registeredId)
        {
            reason = "Order does not match its registered submission.";
            return false;
        }

        // Orders for which B holds go through the hedge check. Otherwise, CouldReverse orders are
        // always tested, and CouldAutoClose orders are tested only when
        // HistoricalQuoteExecutionRequired is set.
        if (B(order))
        {
            if (!A(order, out HedgePosition hedgePosition, out reason))
            {
                return false;
            }
        }
        else if (order.Intent == OrderIntent.CouldReverse ||
                 (HistoricalQuoteExecutionRequired && order.Intent == OrderIntent.CouldAutoClose))
        {
            if (A(order, default(decimal?)))
            {
                reason = "Order is not allowed in the current execution mode.";
                return false;
            }
        }

        // Checks run in a fixed order, and the first failure's reason is returned.
        if (!IsInIndexUniverse(order, time, out reason))
        {
            return false;
        }

        if (!IsEquitySessionOpen(time, out reason))
        {
            return false;
        }

        // The freeze applies only when crr is set and A holds for the order; the reason falls back
        // to a default text when crs is null.
        if (crr && A(order, default(decimal?)))
        {
            reason = crs ?? "Order submission is frozen.";
            return false;
        }

        if (IsSymbolUntradable(order.Symbol, time))
        {
            reason = "Symbol is not tradable at this time.";
            return false;
        }

        // A symbol with no execution session in csd has no time-window restriction.
        csd.TryGetValue(order.Symbol, out session);
        if (session == null)
        {
            return true;
        }

        // CouldPlace orders are judged only by the entry window and return without the
        // execution-window check. All other intents use the execution window.
        if (order.Intent == OrderIntent.CouldPlace)
        {
            if (session.IsEntryTimeAllowed(time))
            {
                return true;
            }

            reason = "Order entry is not allowed at this time in the symbol's session.";
            return false;
        }

        if (!session.IsExecutionTimeAllowed(time))
        {
            reason = "Order execution is not allowed at this time in the symbol's session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A symbol is untradable only when csf exists, cqt flags the symbol as true, and csf returns
    /// false. A symbol missing from cqt counts as tradable.
    /// </summary>
    private bool IsSymbolUntradable(Symbol symbol, DateTime time)
    {
        return csf != null &&
               cqt.TryGetValue(symbol, out bool flagged) &&
               flagged &&
               !csf(symbol, time);
    }

    /// <summary>
    /// Repeats the index-universe, equity-session and session-window checks of CanSubmitOrder. It
    /// omits the registration, hedge/intent, freeze and untradable checks.
    /// </summary>
    private bool CanExecuteOrder(Order order, DateTime time, out string reason)
    {
        BacktestExecutionSession? session;
        reason = string.Empty;
        if (!IsInIndexUniverse(order, time, out reason))
        {
            return false;
        }

        if (!IsEquitySessionOpen(time, out reason))
        {
            return false;
        }

        csd.TryGetValue(order.Symbol, out session);
        if (session == null)
        {
            return true;
        }

        if (order.Intent == OrderIntent.CouldPlace)
        {
            if (session.IsEntryTimeAllowed(time))
            {
                return true;
            }

            reason = "Order entry is not allowed at this time in the symbol's session.";
            return false;
        }

        if (!session.IsExecutionTimeAllowed(time))
        {
            reason = "Order execution is not allowed at this time in the symbol's session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Membership is checked only when an index universe is set and A holds for the order. It is
    /// looked up by ticker at the given time, and the message shows the date from ExchangeDate.
    /// </summary>
    private bool IsInIndexUniverse(Order order, DateTime time, out string reason)
    {
        reason = string.Empty;
        if (this.IndexUniverse != null)
        {
            if (this.A(order, default(decimal?)))
            {
                if (!this.IndexUniverse.IsMember(order.Symbol.Ticker, time))
                {
                    reason = $"Symbol {order.Symbol.Ticker} is not contained in index universe '{this.IndexUniverse.IndexId}' on " +
                             $"{WELVORO.Engine.IndexUniverse.ExchangeDate(time):yyyy-MM-dd}.";
                    return false;
                }
                return true;
            }
            return true;
        }
        return true;
    }

    /// <summary>
    /// Checks the equity calendar, tradability and the execution window. It has no entry-window or
    /// index-universe check, and the calendar's reason is discarded.
    /// </summary>
    private bool CanExecuteSymbol(Symbol symbol, DateTime time)
    {
        BacktestExecutionSession? session;
        if (!IsEquitySessionOpen(time, out string reason))
        {
            return false;
        }

        if (IsSymbolUntradable(symbol, time))
        {
            return false;
        }

        csd.TryGetValue(symbol, out session);
        if (session == null)
        {
            return true;
        }

        return session.IsExecutionTimeAllowed(time);
    }

    private bool IsEquitySessionOpen(DateTime time, out string reason)
    {
        reason = string.Empty;
        // Without a calendar, every time counts as open.
        if (this.EquitySessionCalendar == null)
        {
            return true;
        }

        if (!this.EquitySessionCalendar.IsOpen(time))
        {
            reason = "Order blocked during non-trading session.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike ApplySpreadAndSlippage, no spread is passed, because callers already supply a bid or
    /// ask price.
    /// </summary>
    private decimal ApplyMarketSlippage(decimal price, OrderDirection direction, Symbol symbol)
    {
        bool roundToTick = GetRoundPricesToTick(symbol);
        decimal tickSize = GetTickSize(symbol, price);
        bool isFixedPrice = roundToTick &&
                            cps.TryGetValue(symbol, out var pricing) &&
                            pricing.IsFixed;
        decimal adjusted = NativeEngine.ApplySlippage(
            price,
            f(symbol),
            direction == OrderDirection.Buy,
            tickSize,
            isFixedPrice);
        if (!roundToTick || isFixedPrice)
        {
            return adjusted;
        }

        return RoundPriceToTick(symbol, adjusted);
    }

    private NativeOrderFillDecision GetPendingOrderFill(Order order, Bar bar, bool hasExtremeQuotes, bool hasQuotes,
        decimal bidOpen, decimal askOpen, decimal bidHigh, decimal askHigh, decimal bidLow, decimal askLow)
    {
        // The tick size is taken at the limit price, else the stop price, else the side's open. A
        // stop-limit order with both prices therefore uses the limit price.
        decimal referencePrice = order.LimitPrice ?? order.StopPrice ?? (order.IsBuy ? askOpen : bidOpen);
        decimal tickSize = GetTickSize(order.Symbol, referencePrice);
        bool roundToTick = GetRoundPricesToTick(order.Symbol);
        bool isFixedPrice = roundToTick &&
                            cps.TryGetValue(order.Symbol, out var pricing) &&
                            pricing.IsFixed;
        // For limit orders under the SourceBidAsk spread model, open, high and low come from the
        // ask side for buys and the bid side for sells. Both quote flags are also turned off for
        // the native call.
        bool useSourceQuotes = order.Type == OrderType.Limit &&
                               g(order.Symbol) == ExecutionSpreadModel.SourceBidAsk;
        bool useQuotes = hasQuotes && !useSourceQuotes;
        bool useExtremeQuotes = hasExtremeQuotes && !useSourceQuotes;
        bool isTriggered = order.Status == OrderStatus.Triggered;
        decimal open = useSourceQuotes ? (order.IsBuy ? askOpen : bidOpen) : bar.Open;
        decimal high = useSourceQuotes ? (order.IsBuy ? askHigh : bidHigh) : bar.High;
        decimal low = useSourceQuotes ? (order.IsBuy ? askLow : bidLow) : bar.Low;
        // A missing limit or stop price is passed as zero.
        decimal limitPrice = order.LimitPrice.GetValueOrDefault();
        decimal stopPrice = order.StopPrice.GetValueOrDefault();
        NativeOrderFillDecision decision = NativeEngine.GetPendingOrderFillPrice(
            (int)order.Type,
            order.IsBuy,
            useQuotes,
            useExtremeQuotes,
            isTriggered,
            open,
            high,
            low,
            bidOpen,
            askOpen,
            bidHigh,
            askHigh,
            bidLow,
            askLow,
            limitPrice,
            stopPrice,
            G(order.Symbol),
            f(order.Symbol),
            tickSize,
            isFixedPrice);
        // The native fill price is returned unrounded when there is no fill, rounding is off, or
        // the pricing is fixed.
        if (!decision.HasFill || !roundToTick || isFixedPrice)
        {
            return decision;
        }

        decision.FillPrice = RoundPriceToTick(order.Symbol, decision.FillPrice);
        return decision;
    }

}
