/*
 * Prepares and checks submitted orders and drives per-bar order processing. ApplyPriceRounding
 * snaps stop and limit prices to the symbol's tick when that option is on. TryValidateSubmission
 * rejects non-market orders whose prices are on the wrong side of the bid or ask that
 * TryGetSubmissionReferencePrices finds at the order's submitted time. ProcessOrders records the
 * bar time, expires orders and refreshes pending ones. It then runs this symbol's sorted orders
 * against the bar and finally handles protection orders, with a separate path for hedging symbols.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private Order ApplyPriceRounding(Order order)
    {
        if (!GetRoundPricesToTick(order.Symbol))
        {
            return order;
        }

        // Only prices that are present get rounded; a stop-limit missing either price, or any
        // other type, is returned unchanged.
        return order.Type switch
        {
            OrderType.Market => order,
            OrderType.Stop when order.StopPrice.HasValue => order with { StopPrice = RoundPriceToTick(order.Symbol, order.StopPrice.Value) },
            OrderType.Limit when order.LimitPrice.HasValue => order with { LimitPrice = RoundPriceToTick(order.Symbol, order.LimitPrice.Value) },
            OrderType.StopLimit when order.StopPrice.HasValue && order.LimitPrice.HasValue => order with
            {
                StopPrice = RoundPriceToTick(order.Symbol, order.StopPrice.Value),
                LimitPrice = RoundPriceToTick(order.Symbol, order.LimitPrice.Value)
            },
            _ => order
        };
    }

    private bool TryValidateSubmission(Order order, out string failureReason)
    {
        failureReason = string.Empty;

        // Market orders have no price to check, so they pass before the per-symbol validation
        // switch is read.
        if (order.Type == OrderType.Market)
        {
            return true;
        }

        if (!IsSubmissionValidationEnabled(order.Symbol))
        {
            return true;
        }

        if (order.Type == OrderType.StopLimit)
        {
            // A buy stop-limit with stop 100 and limit 101 passes, but limit 100 fails. A missing
            // price makes the lifted comparison false, so that order is rejected too.
            bool limitBeyondStop = order.IsBuy
                ? order.LimitPrice > order.StopPrice
                : order.LimitPrice < order.StopPrice;

            if (!limitBeyondStop)
            {
                failureReason = order.IsBuy ? StringTable.Oe() : StringTable.OE();
                return false;
            }
        }

        // With no quote at the submitted time there is nothing to compare against, so the order is
        // accepted.
        if (!TryGetSubmissionReferencePrices(order, out var bid, out var ask))
        {
            return true;
        }

        // A buy limit must sit below the ask and a buy stop above it, and sells mirror this
        // against the bid. For example, with ask 50 a buy limit at 49.5 passes and one at 50
        // fails.
        bool isValid = order.Type switch
        {
            OrderType.Limit => order.IsBuy ? order.LimitPrice < ask : order.LimitPrice > bid,
            OrderType.Stop => order.IsBuy ? order.StopPrice > ask : order.StopPrice < bid,
            OrderType.StopLimit => order.IsBuy ? order.StopPrice > ask : order.StopPrice < bid,
            _ => true
        };

        if (isValid)
        {
            return true;
        }

        failureReason = order.Type switch
        {
            OrderType.Limit => order.IsBuy
                ? $"{StringTable.OF()}{order.LimitPrice}{StringTable.Of()}{ask}"
                : $"{StringTable.OG()}{order.LimitPrice}{StringTable.Og()}{bid}",
            OrderType.Stop => order.IsBuy
                ? $"{StringTable.OH()}{order.StopPrice}{StringTable.Oh()}{ask}"
                : $"{StringTable.OI()}{order.StopPrice}{StringTable.Oi()}{bid}",
            OrderType.StopLimit => order.IsBuy
                ? $"{StringTable.OJ()}{order.StopPrice}{StringTable.Oh()}{ask}"
                : $"{StringTable.Oj()}{order.StopPrice}{StringTable.Oi()}{bid}",
            _ => StringTable.OK()
        };
        return false;
    }

    private bool TryGetSubmissionReferencePrices(Order order, out decimal bid, out decimal ask)
    {
        bid = default(decimal);
        ask = default(decimal);

        // The crc entry is used only when this key matches both symbol and submitted time and the
        // entry carries that same timestamp. Otherwise crd is tried under the same timestamp rule.
        var currentQuoteKey = cri;
        if (currentQuoteKey.HasValue)
        {
            var key = currentQuoteKey.GetValueOrDefault();
            if (key.Item1.Equals(order.Symbol) && key.Item2 == order.SubmittedTime
                && crc.TryGetValue(order.Symbol, out Q quote) && quote.Timestamp == order.SubmittedTime)
            {
                bid = quote.Bid;
                ask = quote.Ask;
                return true;
            }
        }

        if (crd.TryGetValue(order.Symbol, out Q candidate) && candidate.Timestamp == order.SubmittedTime)
        {
            bid = candidate.Bid;
            ask = candidate.Ask;
            return true;
        }

        return false;
    }

    public void ProcessOrders(Bar bar, DateTime? lastBarEndTime, bool gapProcessing = false, bool processProtections = true)
    {
        // The bar time is stored before the csc early return, so it is updated even when nothing
        // else runs.
        cru = bar.Timestamp;
        if (csc)
        {
            return;
        }

        // Orders expiring through this bar's time are handled before any order is run against the
        // bar.
        ExpireOrdersThrough(bar.Symbol, bar.Timestamp);

        if (HasPendingOrders(bar.Symbol) || (processProtections && HasProtectionOrders(bar.Symbol)))
        {
            UpdatePendingOrders(bar, false);
        }

        // cpc is only tested for being non-empty. The orders processed come from GetSortedOrders
        // for this symbol, in the order it returns.
        if (cpc.Count != 0)
        {
            Order[] sortedOrders = GetSortedOrders(bar.Symbol);
            for (int i = 0; i < sortedOrders.Length; i++)
            {
                Order order = sortedOrders[i];
                ProcessOrder(order, bar, lastBarEndTime, gapProcessing);
            }
        }

        if (!processProtections)
        {
            return;
        }

        // Hedging symbols take their own protection path and return, so ProcessProtectionOrders
        // runs only for other accounting modes.
        if (GetAccountingMode(bar.Symbol) == PositionAccountingMode.Hedging)
        {
            ProcessHedgingProtectionOrders(bar);
            return;
        }

        ProcessProtectionOrders(bar);
    }

    public void ProcessNewOrdersAtClose(Bar bar)
    {
        // Passes null for the four extra arguments of the fuller overload.
        ProcessNewOrdersAtClose(bar, null, null, null, null);
    }
}
