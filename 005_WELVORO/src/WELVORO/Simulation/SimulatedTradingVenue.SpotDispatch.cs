/*
 * Turns simulated market state into events for subscribers. Queued spot events are delivered one
 * at a time, with a guard against re-entry. Symbol sets are gathered from open orders, positions
 * and subscriptions. On each tick, the current quote decides which pending orders fill and which
 * positions hit their stop-loss or take-profit. Fills go through BuildOrderExecutions, which picks
 * the fill price, checks the protection levels and either rejects the order or hands it to
 * ExecuteOrder.
 */
using System.Runtime.ExceptionServices;
using App.Collections;
using App.Memory;
using Localization;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue
{
    private void DispatchPendingSpotEvents()
    {
        // The flag is tested and set under eventLock, so only one caller drains the queue at a
        // time. A nested or concurrent call returns at once, and its events are picked up by the
        // loop already running.
        lock (eventLock)
        {
            if (isDispatching || pendingSpotEvents.Count == 0)
            {
                return;
            }

            isDispatching = true;
        }

        ExceptionDispatchInfo? firstFailure = null;
        while (true)
        {
            ProtoOASpotEvent nextEvent;
            lock (eventLock)
            {
                if (pendingSpotEvents.Count == 0)
                {
                    // The flag is cleared in the same lock that sees the queue empty, so an event
                    // queued after this point starts a fresh dispatch instead of being stranded.
                    isDispatching = false;
                    break;
                }

                nextEvent = pendingSpotEvents.Dequeue();
            }

            try
            {
                // Handlers run outside the lock, so a handler can queue more spot events without
                // deadlocking, and those events join this same loop.
                spotEvent?.Invoke(this, nextEvent);
            }
            catch (Exception ex)
            {
                // Only the first handler failure is kept; later events are still delivered, and
                // later exceptions are dropped.
                firstFailure ??= ExceptionDispatchInfo.Capture(ex);
            }
        }

        // The first failure is rethrown only after the queue is drained, with its original stack
        // trace.
        firstFailure?.Throw();
    }

    private IReadOnlyCollection<SimulatedSymbol> GetOrderSymbolStates()
    {
        // Keeps positive symbol ids from orders and positions, deduplicated, but only those for
        // which IsExcludedSymbol returns true. Ids that FindSymbol cannot resolve are dropped.
        return ordersById.Values
            .Select(order => order.TradeData?.SymbolId)
            .Concat(positionsById.Values.Select(position => position.TradeData?.SymbolId))
            .Where(symbolId => symbolId.HasValue && symbolId.Value > 0)
            .Select(symbolId => symbolId!.Value)
            .Distinct()
            .ToList()
            .Where(IsExcludedSymbol)
            .Select(FindSymbol)
            .Where(symbol => symbol is not null)
            .Cast<SimulatedSymbol>()
            .ToList();
    }

    private IReadOnlyCollection<SimulatedSymbol> GetTradedSymbolStates()
    {
        // Subscribed symbols are the starting set, and the HashSet absorbs duplicates from orders
        // and positions. Symbol lookup runs after syncRoot is released.
        var symbolIds = new HashSet<long>(symbolSubscriptions.Keys);
        lock (syncRoot)
        {
            foreach (var order in ordersById.Values)
            {
                var symbolId = order.TradeData?.SymbolId;
                if (symbolId.HasValue && symbolId.Value > 0)
                {
                    symbolIds.Add(symbolId.Value);
                }
            }

            foreach (var position in positionsById.Values)
            {
                var symbolId = position.TradeData?.SymbolId;
                if (symbolId.HasValue && symbolId.Value > 0)
                {
                    symbolIds.Add(symbolId.Value);
                }
            }
        }

        return symbolIds
            .Select(LookupSymbol)
            .Where(symbol => symbol is not null)
            .Cast<SimulatedSymbol>()
            .ToList();
    }

    private List<ProtoOAExecutionEvent> BuildExecutionEvents(DateTime eventTimestampUtc)
    {
        var executions = new List<ProtoOAExecutionEvent>();

        // Keys are copied first because a fill or rejection can remove orders from ordersById
        // during the loop. TryGetValue then skips ids already removed by an earlier iteration.
        foreach (var orderId in ordersById.Keys.ToList())
        {
            if (!ordersById.TryGetValue(orderId, out var order) || order.TradeData is null)
            {
                continue;
            }

            if (!symbolStates.TryGetValue(order.TradeData.SymbolId, out var symbol))
            {
                continue;
            }

            var quote = calendar.GetQuote(symbol, eventTimestampUtc);
            if (!quote.HasValue)
            {
                continue;
            }

            // Stop-limit orders fill in two stages. On the tick the stop triggers, the id goes
            // into TrackedOrderIds, and from then on only the limit price is checked, so an order
            // triggered on one tick can fill on a later one.
            if (order.OrderType == ProtoOAOrderType.StopLimit)
            {
                if (!TrackedOrderIds.Contains(order.OrderId))
                {
                    if (!IsOrderTriggered(order, quote.Value))
                    {
                        continue;
                    }

                    TrackedOrderIds.Add(order.OrderId);
                }

                if (!IsLimitPriceReached(order, quote.Value))
                {
                    continue;
                }
            }
            else if (!IsOrderTriggered(order, quote.Value))
            {
                continue;
            }

            // The id leaves TrackedOrderIds on any fill of any order type, so a filled stop-limit
            // stops being tracked.
            TrackedOrderIds.Remove(order.OrderId);
            executions.AddRange(BuildOrderExecutions(order, quote.Value));
        }

        // This key list is taken after the order loop, so it reflects the positions that exist
        // once this tick's orders are processed.
        foreach (var positionId in positionsById.Keys.ToList())
        {
            if (!positionsById.TryGetValue(positionId, out var position) || position.TradeData is null)
            {
                continue;
            }

            if (!symbolStates.TryGetValue(position.TradeData.SymbolId, out var symbol))
            {
                continue;
            }

            var quote = calendar.GetQuote(symbol, eventTimestampUtc);
            if (!quote.HasValue)
            {
                continue;
            }

            if (position.TradeData.TradeSide == ProtoOATradeSide.Buy)
            {
                // A long position is checked against the bid and a short one against the ask.
                // Stop-loss is tested first, so it wins when both levels are crossed. The close is
                // priced at the level, not the quote: for a buy with stop-loss 1.0950 and bid
                // 1.0948, it closes at 1.0950.
                var bid = quote.Value.Bid;

                if (position.HasStopLoss && bid <= (decimal)position.StopLoss)
                {
                    executions.Add(ClosePositionVolume(position, null, (decimal)position.StopLoss, eventTimestampUtc));
                }
                else if (position.HasTakeProfit && bid >= (decimal)position.TakeProfit)
                {
                    executions.Add(ClosePositionVolume(position, null, (decimal)position.TakeProfit, eventTimestampUtc));
                }
            }
            else
            {
                var ask = quote.Value.Ask;

                if (position.HasStopLoss && ask >= (decimal)position.StopLoss)
                {
                    executions.Add(ClosePositionVolume(position, null, (decimal)position.StopLoss, eventTimestampUtc));
                }
                else if (position.HasTakeProfit && ask <= (decimal)position.TakeProfit)
                {
                    executions.Add(ClosePositionVolume(position, null, (decimal)position.TakeProfit, eventTimestampUtc));
                }
            }
        }

        return executions;
    }

    private IReadOnlyList<ProtoOAExecutionEvent> BuildOrderExecutions(ProtoOAOrder order, Quote2 quote, decimal? executionPrice = null, long? eventTimestampUtc = null)
    {
        var tradeData = order.TradeData ?? throw new InvalidOperationException(StringTable.StringAt85());

        // The base price is the side's market price: for bid 1.1000 and ask 1.1002, a buy gets
        // 1.1002. A positive limit or stop price replaces it, and executionPrice overrides
        // everything.
        var price = tradeData.TradeSide == ProtoOATradeSide.Buy ? quote.Ask : quote.Bid;

        if (order.OrderType == ProtoOAOrderType.Limit && order.LimitPrice > 0)
        {
            price = (decimal)order.LimitPrice;
        }
        else if (order.OrderType == ProtoOAOrderType.Stop && order.StopPrice > 0)
        {
            price = (decimal)order.StopPrice;
        }
        else if (order.OrderType == ProtoOAOrderType.StopLimit && order.LimitPrice > 0)
        {
            price = (decimal)order.LimitPrice;
        }

        if (executionPrice.HasValue)
        {
            price = executionPrice.Value;
        }

        // Without a supplied timestamp, the event time is the quote time in Unix milliseconds.
        var timestamp = eventTimestampUtc ?? new DateTimeOffset(quote.TimestampUtc).ToUnixTimeMilliseconds();
        var side = ResolveNettingSide(tradeData.SymbolId, tradeData.TradeSide, tradeData.Volume);
        var (stopLoss, takeProfit) = ResolveOrderProtection(order, price);

        if (!AreProtectionsWithinQuote(tradeData.SymbolId, side, quote, stopLoss, takeProfit))
        {
            // A rejected order is removed from the active orders, then upserted with its rejected
            // status. The event carries a clone, so later changes to the order do not alter it.
            order.OrderStatus = ProtoOAOrderStatus.OrderStatusRejected;
            order.UtcLastUpdateTimestamp = timestamp;
            ordersById.Remove(order.OrderId);
            UpsertOrder(order);

            return new SingleItemList<ProtoOAExecutionEvent>(new ProtoOAExecutionEvent
            {
                ExecutionType = ProtoOAExecutionType.OrderRejected,
                ErrorCode = StringTable.StringAt79(),
                Order = order.Clone()
            });
        }

        return ExecuteOrder(order, price, timestamp, stopLoss, takeProfit).Executions;
    }
}
