/*
 * Simulates where resting orders sit in the book queue while a market-data replay runs, and
 * packages the replay state into throttled depth, market-by-order and trade-print snapshots. Each
 * subscribed symbol has an AccountState holding a replay cursor and a map of OrderQueueState
 * entries keyed by order id. These entries are created lazily, refreshed from the cursor's level
 * sizes, and removed across all symbols. BuildSnapshots fills caller-supplied lists and updates
 * the publish bookkeeping, and RaiseSnapshotEvents then hands those lists to subscribers.
 */
using WELVORO.Core.MarketData;

using App.Memory;

using Localization;

using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Returns the existing entry, or null without storing anything when the symbol has no cursor
    /// or trade data, or when the order type is not Limit, Stop or StopLimit.
    /// </summary>
    private OrderQueueState? GetOrCreateQueuedOrder(AccountState state, ProtoOAOrder order)
    {
        if (state.Queues.TryGetValue(order.OrderId, out var queued))
            return queued;
        if (state.Cursor == null || order.TradeData == null)
            return null;
        var type = order.OrderType;
        // Only these three order types rest in the book and get a queue entry.
        bool rests = type is ProtoOAOrderType.Limit or ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit;
        if (!rests)
            return null;
        // Prices are converted to tick indexes. For example, a price of 10.005 with tick size 0.01
        // gives 1000.5, which rounds away from zero to 1001.
        decimal tickSize = state.Cursor.Day.TickSize;
        queued = new OrderQueueState
        {
            OrderId = order.OrderId,
            IsBuy = order.TradeData.TradeSide == ProtoOATradeSide.Buy,
            Size = ToNativeQuantity(state, order.TradeData.Volume),
            Activated = order.OrderType == ProtoOAOrderType.StopLimit && TrackedOrderIds.Contains(order.OrderId),
            Tick = order.OrderType == ProtoOAOrderType.Stop
                     ? ToTickIndex(order.StopPrice, tickSize)
                     : ToTickIndex(order.LimitPrice, tickSize)
        };
        // Limit orders and activated stop-limits join the queue behind the size already resting at
        // their level. Stop orders and unactivated stop-limits only keep a tick with Ahead left
        // unset.
        if (order.OrderType == ProtoOAOrderType.Limit || queued.Activated)
        {
            queued.SweepWhenMarketable = true;
            UpdateQueueAheadSize(queued, state.Cursor);
        }
        state.Queues[order.OrderId] = queued;
        return queued;
    }

    private static void UpdateQueueAheadSize(OrderQueueState queued, SimulationReplay cursor)
    {
        // A level the cursor does not report counts as size 0, so the order starts at the front of
        // the queue.
        double levelSize = cursor.GetLevelValue(queued.IsBuy, queued.Tick).GetValueOrDefault();
        queued.Ahead = Math.Round(levelSize);
        queued.LastLevelSize = Math.Round(levelSize);
        // Resetting OwnTraded makes any earlier fill progress start over against the new level
        // snapshot.
        queued.OwnTraded = 0L;
    }

    /// <summary>
    /// Places limit orders and activated stop-limits at the back of their level's current size
    /// again. Entries whose order is no longer in ordersById are skipped unless they are activated.
    /// </summary>
    private void RefreshQueuedOrders(AccountState state)
    {
        if (state.Cursor == null)
            return;
        foreach (var queued in state.Queues.Values)
        {
            if (!queued.Activated)
            {
                if (!ordersById.TryGetValue(queued.OrderId, out var order))
                    continue;
                if (order.OrderType != ProtoOAOrderType.Limit)
                    continue;
            }
            UpdateQueueAheadSize(queued, state.Cursor);
        }
    }

    private AccountState? GetOrCreateSymbolState(long symbolId, DateTime time, List<ProtoOAExecutionEvent> events)
    {
        if (!TryGetOrCreateState(symbolId, out var state))
            return null;
        // Advances the replay to the requested time before returning the state, so callers always
        // see the book as of that moment. The events list collects whatever executions happen
        // during the step.
        StepCursorToTime(state, time, new DateTimeOffset(time).ToUnixTimeMilliseconds(), events);
        return state;
    }

    private void RemoveOrderFromQueues(long orderId)
    {
        foreach (var state in subscriptions.Values)
            state.Queues.Remove(orderId);
    }

    /// <summary>
    /// Returns false only when there is no state for the symbol. A closed market or a missing
    /// cursor still returns true, but with a reject code and price left at default.
    /// </summary>
    private bool TryExecuteOrder(long symbolId,
                                 ProtoOATradeSide side,
                                 long volume,
                                 out decimal price,
                                 out string? rejectCode,
                                 List<ProtoOAExecutionEvent> events)
    {
        price = default;
        rejectCode = null;
        if (!TryGetOrCreateState(symbolId, out var state))
            return false;
        var now = GetCurrentTime();
        if (!SimulationOrderFlowEngine.IsMarketOpen(now))
        {
            rejectCode = StringTable.StringAt151();
            return true;
        }
        StepCursorToTime(state, now, new DateTimeOffset(now).ToUnixTimeMilliseconds(), events);
        if (state.Cursor == null)
        {
            rejectCode = StringTable.StringAt151();
            return true;
        }
        // The fill price is an average over the book for the native quantity on the requested
        // side.
        price = ComputeAveragePrice(state.Cursor, side == ProtoOATradeSide.Buy, ToNativeQuantity(state, volume), default(int?));
        return true;
    }

    /// <summary>
    /// Rounds the converted quantity up and enforces a minimum of one. For example, 2.1 becomes 3,
    /// and 0 becomes 1.
    /// </summary>
    private static long ToNativeQuantity(AccountState state, long volume) =>
        Math.Max(1L, (long)decimal.Ceiling(state.Symbol.QuantityContract.ConvertTransportToNative(volume)));

    private static int ToTickIndex(double price, decimal tickSize) => (int)decimal.Round((decimal)price / tickSize, 0, MidpointRounding.AwayFromZero);

    private static Quote2 BuildTopOfBook(SimulatedSymbol symbol, SimulationReplay cursor, long timestampMs)
    {
        var bid = (decimal)cursor.BestBidTick * cursor.Day.TickSize;
        var ask = (decimal)cursor.BestAskTick * cursor.Day.TickSize;
        // The mid is the average of bid and ask. With bid tick 12345, ask tick 12347 and tick size
        // 0.01, the quote is 123.45 and 123.47, with a mid of 123.46.
        return new Quote2(DateTimeOffset.FromUnixTimeMilliseconds(timestampMs).UtcDateTime, (bid + ask) / 2, bid, ask, symbol.ToScaledInteger(bid), symbol.ToScaledInteger(ask));
    }

    private void CollectQueuePositions(AccountState state, List<SimulationOrderQueuePosition> positions)
    {
        if (state.Cursor == null)
            return;
        decimal tickSize = state.Cursor.Day.TickSize;
        foreach (var queued in state.Queues.Values)
        {
            if (!ordersById.TryGetValue(queued.OrderId, out var order))
                continue;
            // Stop orders and stop-limits that have not yet activated have no queue position, so
            // they are left out of the snapshot.
            if (order.OrderType == ProtoOAOrderType.Stop)
                continue;
            if (order.OrderType == ProtoOAOrderType.StopLimit && !queued.Activated)
                continue;
            positions.Add(new SimulationOrderQueuePosition(queued.OrderId, state.SymbolId, queued.IsBuy, queued.Tick * tickSize, queued.Size, (long)Math.Round(queued.Ahead)));
        }
    }

    private void BuildSnapshots(long nowMs, List<DepthSnapshot> depths, List<MarketByOrderSnapshot> mbos, List<TradePrintBatch> batches)
    {
        foreach (var state in subscriptions.Values)
        {
            if (state.Cursor == null)
                continue;
            if (state.PrintRefs > 0 && state.PendingPrints.Count > 0)
            {
                // Pending prints are sent in chunks of at most 200. For example, 450 prints become
                // batches of 200, 200 and 50, and the buffer is then cleared.
                const int cap = 200;
                for (int start = 0; start < state.PendingPrints.Count; start += cap)
                {
                    int size = Math.Min(cap, state.PendingPrints.Count - start);
                    batches.Add(new TradePrintBatch(state.SymbolId, state.PendingPrints.GetRange(start, size)));
                }
                state.PendingPrints.Clear();
            }
            // Depth is published only when someone holds a depth reference, the book has changed,
            // and at least 100 ms have passed since the last depth publish.
            if (state.DepthRefs > 0 && state.DepthDirty && nowMs - state.LastDepthPublishMs >= 100L)
            {
                state.LastDepth = state.Cursor.BuildDepthSnapshot(state.SymbolId, Math.Max(1, state.DepthLevels), state.LastStepEndMs, ++state.DepthSequence);
                depths.Add(state.LastDepth);
                state.LastDepthPublishMs = nowMs;
                state.DepthDirty = false;
            }
            if (state.MboRefs > 0)
            {
                // On first use, the order book is seeded from the cursor and marked dirty so that
                // an initial snapshot goes out.
                if (!state.MboSeeded)
                {
                    state.Mbo.RefreshLevels(state.Cursor, new EventBuffer(1), 60);
                    state.MboSeeded = true;
                    state.MboDirty = true;
                }
                if (state.MboDirty && nowMs - state.LastMboPublishMs >= 100L)
                {
                    var positions = new List<SimulationOrderQueuePosition>();
                    CollectQueuePositions(state, positions);
                    mbos.Add(state.Mbo.BuildSnapshot(state.SymbolId, state.LastStepEndMs, ++state.MboSequence, state.Cursor.Day.TickSize, state.Cursor.BestBidTick, state.Cursor.BestAskTick, Math.Max(1, state.MboLevels), Math.Max(1, state.MboOrders), positions));
                    state.LastMboPublishMs = nowMs;
                    state.MboDirty = false;
                }
            }
        }
    }

    /// <summary>
    /// Events are raised in a fixed order: trade prints first, then depth, then market-by-order.
    /// </summary>
    private void RaiseSnapshotEvents(List<DepthSnapshot> ds, List<MarketByOrderSnapshot> ms, List<TradePrintBatch> bs)
    {
        foreach (var b in bs)
        {
            // The handler is read into a local before the null check, so it cannot become null
            // between the check and the call.
            var prints = tradePrintBatch;
            if (prints == null)
                continue;
            prints.Invoke(this, b);
        }
        foreach (var d in ds)
        {
            var depth = depthSnapshot;
            if (depth == null)
                continue;
            depth.Invoke(this, d);
        }
        foreach (var b in ms)
        {
            var mbo = marketByOrderSnapshot;
            if (mbo == null)
                continue;
            mbo.Invoke(this, b);
        }
    }
}
