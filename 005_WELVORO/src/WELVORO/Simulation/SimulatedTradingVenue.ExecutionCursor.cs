/*
 * Moves each in-use symbol's replay cursor forward to a requested simulation time and collects the
 * execution events this produces. GetExecutionEvents gathers the symbols, ensures each has an
 * AccountState and passes it to StepCursorToTime, which handles session-day changes, opens replays
 * and prefetches the next day. CatchUpCursor advances or rebuilds the cursor, and EmitStepTrades
 * turns each completed open step into prints, events and dirty flags.
 */
using WELVORO.Core.MarketData;
using App.Memory;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// A symbol stays in flow while anything references it: a symbolSubscriptions key, an order or
    /// position with a positive SymbolId, or a subscription with any nonzero ref count. The HashSet
    /// merges duplicates before excluded symbols are dropped.
    /// </summary>
    private HashSet<long> CollectSymbolIds()
    {
        var result = new HashSet<long>();
        foreach (var settlementDay in symbolSubscriptions.Keys)
        {
            result.Add(settlementDay);
        }
        foreach (var order in ordersById.Values)
        {
            var tradeData = order.TradeData;
            if (tradeData != null && tradeData.SymbolId > 0L)
            {
                result.Add(tradeData.SymbolId);
            }
        }
        foreach (var position in positionsById.Values)
        {
            var tradeData = position.TradeData;
            if ((tradeData?.SymbolId ?? 0L) > 0L)
            {
                result.Add(tradeData!.SymbolId);
            }
        }
        foreach (var subscription in subscriptions.Values)
        {
            if (subscription.DepthRefs > 0 || subscription.PrintRefs > 0 || subscription.MboRefs > 0)
            {
                result.Add(subscription.SymbolId);
            }
        }
        result.RemoveWhere(IsExcludedFromFlow);
        return result;
    }

    /// <summary>
    /// Advance event-driven parts of the simulated account to a simulation time.
    /// </summary>
    private List<ProtoOAExecutionEvent> GetExecutionEvents(DateTime simulationTime)
    {
        var events = new List<ProtoOAExecutionEvent>();
        if (calendar2 == null)
        {
            return events;
        }

        // The offset comes from the DateTime's Kind, so Local or Unspecified times are read as
        // local time.
        var offset = new DateTimeOffset(simulationTime);
        var timestampMilliseconds = offset.ToUnixTimeMilliseconds();
        foreach (var symbolId in CollectSymbolIds())
        {
            if (TryGetOrCreateState(symbolId, out var subscription))
            {
                StepCursorToTime(subscription, simulationTime, timestampMilliseconds, events);
            }
        }
        return events;
    }

    private void StepCursorToTime(AccountState subscription, DateTime simulationTime, long timestampMilliseconds,
        List<ProtoOAExecutionEvent> events)
    {
        var day = SimulationOrderFlowEngine.SessionDateContaining(simulationTime);
        var cursor = subscription.Cursor;
        // On a session change, the old cursor first runs up to this time's step in its own day so
        // its remaining trades are still emitted. Only then is it dropped.
        if (cursor != null && day != cursor.Day.TradingDate)
        {
            CatchUpCursor(subscription, cursor.Day.StepIndexAt(timestampMilliseconds), events);
            subscription.Cursor = null;
        }
        if (day == null)
        {
            return;
        }
        if (subscription.Cursor == null)
        {
            var currentDay = subscription.Engine.GetDay(day.Value);
            if (currentDay == null)
            {
                return;
            }
            // A fresh cursor starts at the current step without emitting earlier trades.
            // LastStepEndMs becomes the start of its last completed step, or step 0 when none has
            // completed, capped at the requested time.
            subscription.Cursor = currentDay.CreateReplay(currentDay.StepIndexAt(timestampMilliseconds));
            subscription.ResetMboState();
            RefreshQueuedOrders(subscription);
            subscription.LastStepEndMs = Math.Min(timestampMilliseconds,
                currentDay.StepStartMs(Math.Max(0, subscription.Cursor.CompletedSteps - 1)));
            return;
        }
        CatchUpCursor(subscription, subscription.Cursor.Day.StepIndexAt(timestampMilliseconds), events);
        var cursorDay = subscription.Cursor.Day;
        // Within 20 minutes (1,200,000 ms) of the plan's end, the next trading day loads once in
        // the background. PrefetchedAfter is set first, so later calls for this day skip it.
        if (timestampMilliseconds >= cursorDay.Plan.EndMs - 20 * 60_000L &&
            subscription.PrefetchedAfter != cursorDay.TradingDate)
        {
            var nextDay = SimulationOrderFlowEngine.NextTradingDate(cursorDay.TradingDate);
            subscription.PrefetchedAfter = cursorDay.TradingDate;
            var engine = subscription.Engine;
            _ = Task.Run(() => engine.GetDay(nextDay));
        }
    }

    private void CatchUpCursor(AccountState subscription, int desiredStep, List<ProtoOAExecutionEvent> events)
    {
        var cursor = subscription.Cursor;
        // A gap over 6000 steps is not replayed: the cursor is rebuilt at the target and skipped
        // steps emit nothing. A target at or behind the cursor does nothing.
        if (desiredStep - cursor.CompletedSteps > 6000)
        {
            subscription.Cursor = cursor.Day.CreateReplay(desiredStep);
            subscription.ResetMboState();
            RefreshQueuedOrders(subscription);
            return;
        }
        while (cursor.CompletedSteps < desiredStep)
        {
            if (!cursor.AdvanceStep())
            {
                break;
            }
            EmitStepTrades(subscription, cursor, events);
        }
    }

    private void EmitStepTrades(AccountState subscription, SimulationReplay cursor, List<ProtoOAExecutionEvent> events)
    {
        var day = cursor.Day;
        // AdvanceStep just raised CompletedSteps, so the step to emit is the previous one. Closed
        // steps leave the dirty flags untouched.
        var step = cursor.CompletedSteps - 1;
        if (!day.Plan.IsOpenAt(step))
        {
            return;
        }
        var timestampMilliseconds = day.StepStartMs(step);
        var prints = cursor.StepPrints;
        if (subscription.PrintRefs > 0)
        {
            for (var index = 0; index < prints.Count; index++)
            {
                // Keys are offsets from the day's start, starts are tick counts scaled by
                // TickSize, and a positive flag marks a buying aggressor.
                subscription.PendingPrints.Add(new TradePrint
                {
                    SymbolId = subscription.SymbolId,
                    TimestampUnixMilliseconds = day.StartMs + prints.keys[index],
                    Price = (decimal)prints.starts[index] * day.TickSize,
                    Size = (long)prints.ends[index],
                    Aggressor = prints.flags[index] > 0
                        ? TradeAggressor.Buy
                        : TradeAggressor.Sell
                });
            }
            // Only the newest 5000 prints are kept; at 5012, the oldest 12 are removed.
            if (subscription.PendingPrints.Count > 5000)
            {
                subscription.PendingPrints.RemoveRange(0, subscription.PendingPrints.Count - 5000);
            }
        }
        EmitExecutionEvents(subscription, cursor, timestampMilliseconds, events);
        if (subscription.MboRefs > 0)
        {
            subscription.Mbo.RefreshLevels(cursor, prints, 60);
            subscription.MboDirty = true;
        }
        subscription.DepthDirty = true;
        subscription.LastStepEndMs = timestampMilliseconds;
    }
}
