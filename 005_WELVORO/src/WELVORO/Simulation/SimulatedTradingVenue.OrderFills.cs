/*
 * Per replay step, decides which resting orders on the account's symbol fill against the step's
 * trade prints and book, and closes stop-loss or take-profit positions whose levels the step's
 * print range reached. EmitExecutionEvents drives the step and appends events to the caller's
 * list. TryComputeOrderFill decides each order and updates its OrderQueueState (activation, queue
 * ahead, own traded volume) even when nothing fills. ComputeAveragePrice walks the book for
 * market-style fills. A filled order's queue entry and tracked id are removed before its execution
 * events are built.
 */
using System;
using System.Collections.Generic;
using App.Memory;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    private void EmitExecutionEvents(AccountState account, SimulationReplay replay, long timestampMs, List<ProtoOAExecutionEvent> events)
    {
        EventBuffer prints = replay.StepPrints;
        decimal tickSize = replay.Day.TickSize;
        // Matching orders are copied out first; the check at the top of the next loop then skips
        // any order that is no longer in ordersById when its turn comes.
        List<ProtoOAOrder>? symbolOrders = null;
        foreach (ProtoOAOrder order in ordersById.Values)
        {
            long? symbolId = order.TradeData?.SymbolId;
            if (symbolId == account.SymbolId)
            {
                symbolOrders ??= [];
                symbolOrders.Add(order);
            }
        }

        if (symbolOrders != null)
        {
            foreach (ProtoOAOrder order in symbolOrders)
            {
                if (!ordersById.ContainsKey(order.OrderId))
                {
                    continue;
                }

                // A null queue state means the order is not simulated in a queue, so it is
                // skipped.
                OrderQueueState queueState = GetOrCreateQueuedOrder(account, order);
                if (queueState == null)
                {
                    continue;
                }

                if (!TryComputeOrderFill(account, replay, order, queueState, prints, tickSize, timestampMs,
                    out decimal fillPrice, out long fillTimestampMs))
                {
                    continue;
                }

                // A filled order leaves the queue and tracked set, so later steps never fill it
                // again; the top of book is rebuilt at the fill time, which may be a print's time
                // rather than the step time.
                account.Queues.Remove(order.OrderId);
                TrackedOrderIds.Remove(order.OrderId);
                Quote2 quote = BuildTopOfBook(account.Symbol, replay, fillTimestampMs);
                events.AddRange(BuildOrderExecutions(order, quote, fillPrice, fillTimestampMs));
            }
        }

        // Stop-loss and take-profit checks need a traded price range, so a step with no prints
        // closes nothing.
        if (prints.Count == 0)
        {
            return;
        }

        List<ProtoOAPosition>? protectedPositions = null;
        foreach (ProtoOAPosition position in positionsById.Values)
        {
            long? symbolId = position.TradeData?.SymbolId;
            if (symbolId == account.SymbolId
                && (position.HasStopLoss || position.HasTakeProfit))
            {
                protectedPositions ??= [];
                protectedPositions.Add(position);
            }
        }

        if (protectedPositions == null)
        {
            return;
        }

        // prints.starts holds tick indexes; for example starts 99, 101, 103 with tick size 0.25
        // give low 24.75 and high 25.75.
        int minTick = int.MaxValue;
        int maxTick = int.MinValue;
        for (int index = 0; index < prints.Count; index++)
        {
            minTick = Math.Min(minTick, prints.starts[index]);
            maxTick = Math.Max(maxTick, prints.starts[index]);
        }

        decimal lowPrice = minTick * tickSize;
        decimal highPrice = maxTick * tickSize;
        DateTimeOffset stepTime =
            DateTimeOffset.FromUnixTimeMilliseconds(timestampMs);
        DateTime closeTime = stepTime.UtcDateTime;
        foreach (ProtoOAPosition candidate in protectedPositions)
        {
            if (!positionsById.TryGetValue(candidate.PositionId, out ProtoOAPosition? position))
            {
                continue;
            }

            if (position.TradeData == null)
            {
                continue;
            }

            long volume = position.TradeData.Volume;
            // Stop loss is checked before take profit, so when one step spans both the stop wins.
            // It closes at the average sell price across the book for the whole volume, not at the
            // stop price. Take profit needs a strictly higher print and closes exactly at the
            // take-profit price.
            if (position.TradeData.TradeSide == ProtoOATradeSide.Buy)
            {
                if (position.HasStopLoss
                    && lowPrice <= (decimal)position.StopLoss)
                {
                    decimal sellPrice = ComputeAveragePrice(replay, false,
                        ToNativeQuantity(account, volume), null);
                    events.Add(ClosePositionVolume(position, null,
                        sellPrice, closeTime));
                    continue;
                }

                if (position.HasTakeProfit
                    && highPrice > (decimal)position.TakeProfit)
                {
                    events.Add(ClosePositionVolume(position, null,
                        (decimal)position.TakeProfit, closeTime));
                }

                continue;
            }

            // Sell positions mirror buys: a high at or above the stop closes at the average buy
            // price, and a low strictly below the take profit closes at that price.
            if (position.HasStopLoss
                && highPrice >= (decimal)position.StopLoss)
            {
                decimal buyPrice = ComputeAveragePrice(replay, true,
                    ToNativeQuantity(account, volume), null);
                events.Add(ClosePositionVolume(position, null,
                    buyPrice, closeTime));
                continue;
            }

            if (position.HasTakeProfit
                && lowPrice < (decimal)position.TakeProfit)
            {
                events.Add(ClosePositionVolume(position, null,
                    (decimal)position.TakeProfit, closeTime));
            }
        }
    }

    /// <summary>
    /// Returns true with a fill price; the fill time stays the step time unless a specific print
    /// completes the fill.
    /// </summary>
    private bool TryComputeOrderFill(AccountState account, SimulationReplay replay,
        ProtoOAOrder order,
        OrderQueueState queueState, EventBuffer prints, decimal tickSize,
        long stepTimestampMs,
        out decimal fillPrice, out long fillTimestampMs)
    {
        fillPrice = default;
        fillTimestampMs = stepTimestampMs;
        long dayStartMs = replay.Day.StartMs;
        int index = 0;
        // prints.keys are millisecond offsets from the day start; prints before the order's last
        // update are skipped so the order cannot fill on trades that came before it.
        while (index < prints.Count
            && dayStartMs + prints.keys[index] < order.UtcLastUpdateTimestamp)
        {
            index++;
        }

        ProtoOAOrderType orderType = order.OrderType;
        // A buy stop triggers on the first print at or above the stop tick and a sell stop at or
        // below it; scanning keeps the index, so any limit logic below starts from the triggering
        // print.
        if (orderType == ProtoOAOrderType.Stop
            || (orderType == ProtoOAOrderType.StopLimit && !queueState.Activated))
        {
            int stopTick = ToTickIndex(order.StopPrice, tickSize);
            bool triggered = false;
            while (index < prints.Count)
            {
                triggered = queueState.IsBuy
                    ? prints.starts[index] >= stopTick
                    : prints.starts[index] <= stopTick;
                if (triggered)
                {
                    break;
                }

                index++;
            }

            if (!triggered)
            {
                return false;
            }

            if (order.OrderType == ProtoOAOrderType.Stop)
            {
                // A triggered plain stop fills as a market order for its full size at the book
                // average, with no price cap.
                fillPrice = ComputeAveragePrice(replay, queueState.IsBuy, queueState.Size, null);
                return true;
            }

            // An activated stop-limit becomes a limit at its limit tick within this same call,
            // with its queue position recomputed and one immediate chance to sweep the book.
            queueState.Activated = true;
            TrackedOrderIds.Add(order.OrderId);
            queueState.Tick = ToTickIndex(order.LimitPrice, tickSize);
            queueState.SweepWhenMarketable = true;
            UpdateQueueAheadSize(queueState, replay);
        }

        orderType = order.OrderType;
        // Only limit-style orders continue past here; other types never fill in this method.
        if (orderType != ProtoOAOrderType.Limit
            && orderType != ProtoOAOrderType.StopLimit)
        {
            return false;
        }

        int limitTick = queueState.Tick;
        decimal limitPrice = limitTick * tickSize;
        if (queueState.SweepWhenMarketable)
        {
            // The flag is cleared before the check, so the sweep is tried only once after
            // activation; a marketable order fills at the book average capped at its limit tick.
            queueState.SweepWhenMarketable = false;
            bool marketable = queueState.IsBuy
                ? replay.BestAskTick <= limitTick
                : replay.BestBidTick >= limitTick;
            if (marketable)
            {
                fillPrice = ComputeAveragePrice(replay, queueState.IsBuy, queueState.Size, limitTick);
                return true;
            }
        }

        long tradedAtLevel = 0L;
        for (int printIndex = index; printIndex < prints.Count; printIndex++)
        {
            int printTick = prints.starts[printIndex];
            sbyte aggressor = prints.flags[printIndex];
            // A print beyond the limit fills the whole order at the limit price. A print at the
            // limit counts only when the aggressor is on the other side: a negative flag for a
            // resting buy, a positive one for a sell.
            bool tradedThrough = queueState.IsBuy
                ? printTick < limitTick
                : printTick > limitTick;
            bool hitsLevel = printTick == limitTick
                && (queueState.IsBuy ? aggressor < 0 : aggressor > 0);
            if (tradedThrough)
            {
                fillPrice = limitPrice;
                fillTimestampMs = dayStartMs + prints.keys[printIndex];
                return true;
            }

            if (!hitsLevel)
            {
                continue;
            }

            // prints.ends holds the print size here.
            int printSize = prints.ends[printIndex];
            tradedAtLevel += printSize;
            // Volume first uses up the queue ahead. For example, with Ahead 30 and a print of 50,
            // OwnTraded grows by 20 and Ahead becomes 0; with Size 20 the order fills at that
            // print.
            if (queueState.Ahead < printSize)
            {
                queueState.OwnTraded +=
                    (long)Math.Ceiling(
                        printSize - queueState.Ahead);
                queueState.Ahead = 0;
                if (queueState.OwnTraded >= queueState.Size)
                {
                    fillPrice = limitPrice;
                    fillTimestampMs = dayStartMs + prints.keys[printIndex];
                    return true;
                }
            }
            else
            {
                queueState.Ahead -= printSize;
            }
        }

        // If the book has crossed the limit after all prints, the order fills at the limit price
        // at the step time.
        bool crossed = queueState.IsBuy
            ? replay.BestAskTick <= limitTick
            : replay.BestBidTick >= limitTick;
        if (crossed)
        {
            fillPrice = limitPrice;
            return true;
        }

        double? levelValue = replay.GetLevelValue(queueState.IsBuy, limitTick);
        // With no level value the queue is left unchanged, and LastLevelSize keeps its old
        // baseline.
        if (!levelValue.HasValue)
        {
            return false;
        }

        double currentLevelSize = Math.Round(levelValue.Value);
        // Shrinkage the trades cannot explain counts as cancellations, removed from Ahead in
        // proportion to Ahead's share of the level. For example, LastLevelSize 100 with 20 traded
        // expects 80; a current size of 60 leaves 20 cancelled, so Ahead 40 becomes 40 - 20 * 0.5
        // = 30.
        double expectedLevelSize = queueState.LastLevelSize - tradedAtLevel;
        if (expectedLevelSize > 0 && currentLevelSize < expectedLevelSize)
        {
            queueState.Ahead = Math.Max(0,
                queueState.Ahead
                - (expectedLevelSize - currentLevelSize)
                * Math.Min(1, queueState.Ahead
                / expectedLevelSize));
        }

        queueState.LastLevelSize = currentLevelSize;
        return false;
    }

    /// <summary>
    /// Walks at most 60 levels from the best opposite price, one tick apart, taking what each level
    /// holds until the quantity is met or the limit tick is passed. It returns the volume-weighted
    /// price rounded to 8 places away from zero, treating a quantity below 1 as 1.
    /// </summary>
    private static decimal ComputeAveragePrice(SimulationReplay replay, bool isBuy,
        long quantity, int? limitTick)
    {
        decimal tickSize = replay.Day.TickSize;
        long remaining = Math.Max(1L, quantity);
        decimal total = 0;
        int lastTick = isBuy
            ? replay.BestAskTick
            : replay.BestBidTick;
        for (int level = 0; level < 60
            && remaining > 0; level++)
        {
            int levelTick = isBuy
                ? replay.BestAskTick + level
                : replay.BestBidTick - level;
            if (limitTick.HasValue
                && (isBuy ? levelTick > limitTick.Value : levelTick < limitTick.Value))
            {
                break;
            }

            // Levels are read from the opposite side, and a size under 1 counts as 1, so each
            // level taken absorbs at least one unit.
            int levelSize = Math.Max(1,
                replay.GetLevelSize(!isBuy, level));
            long taken = Math.Min(remaining, (long)levelSize);
            // For example, a buy of 5 with asks of 3 at tick 100 and 4 at tick 101, tick size 0.5,
            // totals 3 * 50 + 2 * 50.5 = 251, giving an average of 50.2.
            total += taken * levelTick * tickSize;
            remaining -= taken;
            lastTick = levelTick;
        }

        if (remaining > 0)
        {
            // Any leftover is priced at the limit tick if one is given, otherwise at the last
            // level reached.
            total += remaining * limitTick.GetValueOrDefault(lastTick) * tickSize;
        }

        return decimal.Round(total / Math.Max(1L, quantity),
            8,
            MidpointRounding.AwayFromZero);
    }
}
