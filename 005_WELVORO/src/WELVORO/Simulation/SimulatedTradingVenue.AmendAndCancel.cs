/*
 * Amends and cancels simulated positions and pending orders, and produces minute ticks and spot
 * events from the venue's quote calendar. Each mutating method looks up its target under syncRoot.
 * An unknown id produces an OrderRejected event, raised and returned inside the lock. Otherwise it
 * stores a clone of the changed record, calls SaveState after the lock is released, and then
 * raises the result. Every result comes back as an already completed task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using App.Collections;
using App.Memory;
using Localization;
using OpenAPI.Net;

namespace WELVORO.Simulation;

public sealed partial class SimulatedTradingVenue : IDisposable
{
    /// <summary>
    /// Checks the effective stop-loss and take-profit against the symbol's quote at the current
    /// simulated time before anything is stored, so a rejected amendment leaves the position
    /// untouched.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        ProtoOAPosition updated;
        lock (syncRoot)
        {
            if (!positionsById.TryGetValue(positionId, out ProtoOAPosition? existing))
            {
                ProtoOAExecutionEvent notFound = new()
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = StringTable.StringAt80(),
                    Position = new() { PositionId = positionId }
                };

                executionEvent?.Invoke(this, notFound);
                return Task.FromResult(notFound);
            }

            // A stored position without TradeData cannot be checked against a symbol, so it is
            // treated as corrupt state and the exception leaves the lock.
            ProtoOATradeData tradeData = existing.TradeData ?? throw new InvalidDataException($"{StringTable.StringAt81()}{positionId}{StringTable.StringAt82()}");

            Quote2 quote = GetQuote(tradeData.SymbolId, GetCurrentTime());

            // A clear flag makes the validated level null whatever value was passed; for example,
            // clearTakeProfit true with takeProfit 1.2 validates tp as null.
            double? sl = clearStopLoss ? null : stopLoss;
            double? tp = clearTakeProfit ? null : takeProfit;
            if (!AreProtectionsWithinQuote(tradeData.SymbolId, tradeData.TradeSide, quote, sl, tp))
            {
                ProtoOAExecutionEvent rejected = CreateErrorEvent(StringTable.StringAt79());
                rejected.Position = existing.Clone();

                executionEvent?.Invoke(this, rejected);
                return Task.FromResult(rejected);
            }

            // Two clones are made: the stored copy and the copy placed in the returned event never
            // share an instance, so changes a handler makes to the event cannot reach venue state.
            updated = existing.Clone();
            updated.UtcLastUpdateTimestamp = new DateTimeOffset(GetCurrentTime()).ToUnixTimeMilliseconds();
            // Clearing runs before setting, and a null argument leaves that existing level as it
            // was.
            if (clearStopLoss) updated.ClearStopLoss();
            if (stopLoss.HasValue) updated.StopLoss = stopLoss.Value;
            if (clearTakeProfit) updated.ClearTakeProfit();
            if (takeProfit.HasValue) updated.TakeProfit = takeProfit.Value;

            positionsById[positionId] = updated.Clone();
        }

        // Persisting and notifying run outside syncRoot, so event handlers never execute while the
        // lock is held.
        SaveState();

        ProtoOAExecutionEvent reported = new()
        {
            ExecutionType = ProtoOAExecutionType.OrderReplaced,
            Position = updated
        };

        executionEvent?.Invoke(this, reported);
        return Task.FromResult(reported);
    }

    /// <summary>
    /// Changes only the limit and stop prices that are supplied. It first brings the symbol state
    /// up to the current time, which may itself produce events for this order.
    /// </summary>
    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var events = new List<ProtoOAExecutionEvent>();
        ProtoOAExecutionEvent reported;
        lock (syncRoot)
        {
            if (!ordersById.TryGetValue(orderId, out ProtoOAOrder? existing))
            {
                reported = new()
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = StringTable.StringAt84(),
                    Order = new() { OrderId = orderId }
                };

                executionEvent?.Invoke(this, reported);
                return Task.FromResult(reported);
            }

            // GetOrCreateSymbolState collects any events it generates into events; these are
            // raised later, in the same order, ahead of the replace event.
            var timestamp = GetCurrentTime();

            var state = GetOrCreateSymbolState(existing.TradeData.SymbolId, timestamp, events);

            // The order can disappear from ordersById during the state update above. The amendment
            // is then dropped, and the last collected event naming this order id is reported
            // instead.
            if (!ordersById.ContainsKey(orderId))
            {
                reported = events.Last(e => e.Order?.OrderId == orderId);
            }
            else
            {
                var updated = existing.Clone();
                if (limitPrice.HasValue) updated.LimitPrice = limitPrice.Value;
                if (stopPrice.HasValue) updated.StopPrice = stopPrice.Value;

                updated.UtcLastUpdateTimestamp = new DateTimeOffset(timestamp).ToUnixTimeMilliseconds();

                ordersById[orderId] = updated.Clone();
                // The clone stored in ordersById and the instance passed to UpsertOrder are
                // separate objects, so later edits to one do not alter the other.
                UpsertOrder(updated);

                if (state != null)
                {
                    // The old queue entry is removed and a new one is built from the updated copy,
                    // so the queue works from the new prices rather than the old ones.
                    state.Queues.Remove(orderId);
                    GetOrCreateQueuedOrder(state, updated);
                }

                reported = new()
                {
                    ExecutionType = ProtoOAExecutionType.OrderReplaced,
                    Order = updated
                };
                events.Add(reported);
            }
        }

        SaveState();

        // Raised only after SaveState, and in collection order, so any events from the state
        // update come first and the OrderReplaced event comes last.
        foreach (ProtoOAExecutionEvent item in events)
        {
            executionEvent?.Invoke(this, item);
        }

        return Task.FromResult(reported);
    }

    /// <summary>
    /// Drops the order from tracking, from the id lookup and from every queue, while UpsertOrder
    /// still records a copy marked cancelled with a fresh timestamp.
    /// </summary>
    public Task<ProtoOAExecutionEvent> CancelOrderAsync(long orderId, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        ProtoOAOrder canceled;
        lock (syncRoot)
        {
            if (!ordersById.TryGetValue(orderId, out ProtoOAOrder? existing))
            {
                ProtoOAExecutionEvent rejected = new()
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = StringTable.StringAt84(),
                    Order = new() { OrderId = orderId }
                };

                executionEvent?.Invoke(this, rejected);
                return Task.FromResult(rejected);
            }

            canceled = existing.Clone();
            canceled.OrderStatus = ProtoOAOrderStatus.OrderStatusCancelled;
            canceled.UtcLastUpdateTimestamp = new DateTimeOffset(GetCurrentTime()).ToUnixTimeMilliseconds();

            TrackedOrderIds.Remove(orderId);
            ordersById.Remove(orderId);

            RemoveOrderFromQueues(orderId);
            UpsertOrder(canceled);
        }

        SaveState();

        ProtoOAExecutionEvent report = new()
        {
            ExecutionType = ProtoOAExecutionType.OrderCancelled,
            Order = canceled
        };

        executionEvent?.Invoke(this, report);
        return Task.FromResult(report);
    }

    /// <summary>
    /// Produces one point per minute in the half-open range [start, end). Swapped bounds are
    /// reordered, so passing them in either order gives the same series.
    /// </summary>
    public async IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        GetSeries(symbolId);

        var start = DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(fromTimestamp, toTimestamp)).UtcDateTime;
        var end = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(fromTimestamp, toTimestamp)).UtcDateTime;

        var cursor = start;
        while (cursor < end)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Picks ask or bid and scales by 100000, then rounds; for example, an ask of 1.234567
            // becomes Math.Round(123456.7) = 123457.
            Quote2 bar = GetQuote(symbolId, cursor);
            // Yielding makes each step asynchronous, so a long range does not run synchronously on
            // the consumer's thread.
            await Task.Yield();
            yield return (new DateTimeOffset(cursor).ToUnixTimeMilliseconds(), (long)Math.Round((quoteType == ProtoOAQuoteType.Ask ? bar.Ask : bar.Bid) * 100000));
            cursor = cursor.AddMinutes(1);
        }
    }

    /// <summary>
    /// Gathers BuildExecutionEvents results for every calendar time of the symbols that have
    /// orders, in the order the calendar returns those times.
    /// </summary>
    private List<ProtoOAExecutionEvent> GetEventsBetween(DateTime from, DateTime to)
    {
        IReadOnlyCollection<SimulatedSymbol> symbols = GetOrderSymbolStates();
        IReadOnlyList<DateTime> bars = calendar.GetExpiryDates(symbols, from, to);
        var events = new List<ProtoOAExecutionEvent>();
        foreach (DateTime time in bars)
        {
            events.AddRange(BuildExecutionEvents(time));
        }

        return events;
    }

    /// <summary>
    /// Runs for each subscription under eventLock. A subscription is skipped when its symbol has no
    /// state or when no time is left in the window.
    /// </summary>
    private void QueueSpotEvents(DateTime from, DateTime to)
    {
        try
        {
            lock (eventLock)
            {
                foreach ((long key, SymbolSubscription subscription) in symbolSubscriptions)
                {
                    if (!symbolStates.TryGetValue(key, out SimulatedSymbol? symbol))
                    {
                        continue;
                    }

                    // Starts at the later of from and the subscription start; for example, from
                    // 10:00, start 10:05 and to 10:03 give a cursor of 10:05, which is not before
                    // to, so the subscription is skipped.
                    DateTime cursor = from > subscription.StartUtc ? from : subscription.StartUtc;
                    if (cursor >= to)
                    {
                        continue;
                    }

                    foreach (DateTime timestamp in calendar.GetExpiryDates(new SingleItemList<SimulatedSymbol>(symbol), cursor, to))
                    {
                        Quote2? match = calendar.GetQuote(symbol, timestamp);
                        // Calendar times that have no quote yield no spot event and leave Latest
                        // unchanged.
                        if (!match.HasValue)
                        {
                            continue;
                        }

                        Quote2 quote = match.Value;
                        // Latest ends up holding the last quote found in the window.
                        subscription.Latest = quote;
                        pendingSpotEvents.Enqueue(CreateSpotEvent(key, quote));
                    }
                }
            }
        }
        finally
        {
            // Dispatching sits in finally, so spot events queued before an exception are still
            // delivered.
            DispatchPendingSpotEvents();
        }
    }
}
