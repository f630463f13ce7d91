/*
 * Drives per-tick and per-bar simulation steps of the backtest and keeps a small
 * least-recently-used cache of series snapshots. A cached tick advances the clock, updates native
 * state, lets protection and pending orders react, publishes a TickEvent and hands the tick to xe
 * inside a tick order-submission context on wj. Market orders created during that context are then
 * filled at the same tick, open trades are revalued and a stop-out check may run. Bars follow a
 * similar path through quotes, trades, stop-out, publishing, scheduled events, consolidation and
 * deferred actions. The cache keeps Series, Lru and Nodes in step under ys.SyncRoot.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using WELVORO.Core.Events;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using CoreSymbol = WELVORO.Core.Models.Symbol;
using CoreTick = WELVORO.Core.Models.Tick;
using TickType = WELVORO.Core.Models.TickType;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Only trade ticks reach a trade consumer here, and compact FIFO symbols are skipped. Orders
    /// submitted inside OnMarketTrade are bracketed by the begin/end submission context, so any new
    /// market orders can be filled afterwards at this tick's mid, bid and ask.
    /// </summary>
    private void ProcessTick(CoreSymbol symbol, in CachedTickData tickData)
    {
        if (tickData.TickType != TickType.Trade)
        {
            return;
        }

        var timestamp = tickData.Timestamp;
        var consumer = xe as IMarketTradeConsumer;
        if (consumer == null || IsCompactTickFifoSymbol(symbol))
        {
            return;
        }

        wj.BeginTickOrderSubmissionContext(symbol, timestamp);
        try
        {
            consumer.OnMarketTrade(symbol, ToTradePrint(in tickData));
        }
        finally
        {
            wj.EndTickOrderSubmissionContext(symbol, timestamp);
        }

        if (wj.HasNewMarketOrdersAtTick(symbol, timestamp))
        {
            wj.ProcessNewMarketOrdersAtTick(symbol, timestamp, tickData.MidPrice, tickData.BidPrice, tickData.AskPrice);
        }
    }

    private static TradePrint ToTradePrint(in CachedTickData tickData)
    {
        // SpecifyKind only relabels the timestamp as UTC without shifting it, so 1970-01-01
        // 00:00:01 becomes 1000 milliseconds. SymbolId is always 0 here.
        return new TradePrint
        {
            SymbolId = 0L,
            TimestampUnixMilliseconds = new DateTimeOffset(DateTime.SpecifyKind(tickData.Timestamp, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
            Price = tickData.Price,
            Size = tickData.Size,
            SizeScale = tickData.SizeScale,
            Aggressor = tickData.Aggressor
        };
    }

    private static DateTime LaterOf(DateTime first, DateTime second)
    {
        // On a tie the first argument is returned.
        if (!(first >= second))
        {
            return second;
        }

        return first;
    }

    private void ProcessBar(Bar bar, DateTime? executionTime = null, decimal? tickPrice = null, decimal? bidPrice = null, decimal? askPrice = null)
    {
        // Without executionTime the bar's EndTime is used as the current time.
        var barTime = executionTime ?? bar.EndTime;
        xb = barTime;
        AdvanceTime(bar.Timestamp);

        decimal price;
        (decimal, decimal) quote;
        // With a tick price, execution uses that price and its resolved quote, and native bar
        // state is updated. Otherwise it uses the bar close and the bar's own quote.
        if (tickPrice.HasValue)
        {
            price = tickPrice.Value;
            quote = ResolveExecutionQuote(bar.Symbol, price, bidPrice, askPrice);
            ApplyNativeBarState(bar, GetNativeSymbolIndex(bar.Symbol), barTime, price, quote);
        }
        else
        {
            price = bar.Close;
            quote = GetBarQuote(bar);
        }

        // Prices are observed when xp is null or BrokerManagedExecution is not true. Under
        // broker-managed execution, they are observed only when both bid and ask were supplied.
        if (xp?.BrokerManagedExecution != true || (bidPrice.HasValue && askPrice.HasValue))
        {
            wj.ObserveResolvedExecutionPrices(bar.Symbol, barTime, quote.Item1, quote.Item2);
        }

        wj.UpdateOpenTrades(bar.Symbol, price, quote.Item1, quote.Item2);
        AdvanceTime(barTime);
        CheckStopOut(xb);
        PublishBar(bar);
        ProcessScheduledEvents(barTime);

        var consolidatedBars = CollectConsolidatedBars(bar);
        DispatchBars(consolidatedBars, quote.Item1, quote.Item2, false, barTime, price);
        // xb is set to barTime again before deferred actions run, whatever dispatching did to it.
        xb = barTime;
        ProcessDeferredActions();

        // xo only tracks bars of one minute or less.
        if (bar.Timeframe.ToTimeSpan().TotalMinutes <= 1d)
        {
            xo = bar.EndTime;
        }
    }

    private void ApplyNativeBarState(Bar bar, int nativeIndex, DateTime time, decimal price, (decimal, decimal) currentTickQuote)
    {
        wp.Add(bar.Symbol);
        // Rounds the timeframe up to whole minutes, with a floor of 1: a 30-second bar gives 1 and
        // a 90-second bar gives 2.
        var barMinutes = Math.Max(1, (int)Math.Ceiling(bar.Timeframe.ToTimeSpan().TotalMinutes));
        NativeCore.ApplyBarState(time, nativeIndex, bar.Open, bar.Close, barMinutes);
        NativeCore.UpdateTickPrice(nativeIndex, price, currentTickQuote.Item1, currentTickQuote.Item2);
    }

    private void ProcessTick(CoreTick tick)
    {
        var tickData = CachedTickData.FromTick(tick);
        ProcessCachedTick(tick.Symbol, in tickData, tick, false);
    }

    /// <summary>
    /// Protection and pending orders react to the tick before the algorithm sees it. Orders the
    /// algorithm submits are filled only afterwards. Callers can pass skipStopOutCheck to skip the
    /// final stop-out check.
    /// </summary>
    private void ProcessCachedTick(CoreSymbol symbol, in CachedTickData tickData, CoreTick tick, bool skipStopOutCheck = false)
    {
        var timestamp = tickData.Timestamp;
        var midPrice = tickData.MidPrice;
        var bidPrice = tickData.BidPrice;
        var askPrice = tickData.AskPrice;
        AdvanceTime(timestamp);
        UpdateNativeTickState(symbol, in tickData);
        ProcessSymbolTime(symbol, timestamp);

        wj.SetExecutionTime(timestamp);
        wj.ObserveTickExecutionPrices(symbol, timestamp, midPrice, bidPrice, askPrice);

        if (wj.HasProtectionOrders(symbol))
        {
            wj.ProcessProtectionOrdersAtTick(symbol, timestamp, midPrice, bidPrice, askPrice);
        }

        if (wj.HasPendingNonMarketOrders(symbol))
        {
            wj.ProcessPendingOrdersAtTick(symbol, timestamp, midPrice, bidPrice, askPrice, null);
        }

        // The model tick is built lazily, at most once. The given tick is reused if present, and
        // it is shared between the TickEvent and OnTick.
        CoreTick? modelTick = null;
        if (wf.HasSubscribers<TickEvent>())
        {
            modelTick = tick ?? tickData.ToTick(symbol);
            wf.Publish(new TickEvent(modelTick));
        }

        // Compact FIFO symbols still get time, order and event processing, but no algorithm
        // callback, fills of new orders or trade updates.
        if (IsCompactTickFifoSymbol(symbol))
        {
            return;
        }

        wj.BeginTickOrderSubmissionContext(symbol, timestamp);
        try
        {
            // When xd is set, the trade consumer is not called for trade ticks.
            if (!xd && tickData.TickType == TickType.Trade && xe is IMarketTradeConsumer tradeConsumer)
            {
                tradeConsumer.OnMarketTrade(symbol, ToTradePrint(in tickData));
            }

            if (xe is ICompactTickAlgorithm compactAlgorithm)
            {
                var algorithmTick = AlgorithmTick.FromCachedTickData(symbol, in tickData);
                compactAlgorithm.OnTick(in algorithmTick);
            }
            else
            {
                modelTick ??= tick ?? tickData.ToTick(symbol);
                xe.OnTick(modelTick);
            }
        }
        finally
        {
            // The finally block closes the submission context even if the algorithm throws.
            wj.EndTickOrderSubmissionContext(symbol, timestamp);
        }

        if (wj.HasNewMarketOrdersAtTick(symbol, timestamp))
        {
            wj.ProcessNewMarketOrdersAtTick(symbol, timestamp, midPrice, bidPrice, askPrice);
        }

        if (wj.HasOpenTrades(symbol))
        {
            var quote = ResolveExecutionQuote(symbol, midPrice, bidPrice, askPrice);
            wj.UpdateOpenTrades(symbol, midPrice, quote.Item1, quote.Item2);
        }

        if (skipStopOutCheck)
        {
            return;
        }

        if (wj.ShouldCheckStopOut)
        {
            CheckStopOut(xb);
        }
    }

    private bool TryGetCachedSeries(CachedSeriesKey key, out CachedSeriesSnapshot? series)
    {
        lock (ys.SyncRoot)
        {
            if (ys.Series.TryGetValue(key, out var cached))
            {
                // A hit counts as a use and moves the key to the most-recent end of Lru.
                TouchCachedSeries(key);
                series = cached;
                return true;
            }
        }

        series = null;
        return false;
    }

    private void RemoveInFlightLoad(CachedSeriesKey key, InFlightLoad<CachedSeriesSnapshot> load)
    {
        // Passing the key together with the load removes the entry only while it still maps to
        // this load, so a newer load under the same key stays.
        ys.InFlight.TryRemove(new KeyValuePair<CachedSeriesKey, InFlightLoad<CachedSeriesSnapshot>>(key, load));
    }

    private void StoreCachedSeries(CachedSeriesKey key, CachedSeriesSnapshot series)
    {
        lock (ys.SyncRoot)
        {
            // Replacing an existing key neither evicts nor grows the cache. It only refreshes
            // recency.
            if (ys.Series.ContainsKey(key))
            {
                ys.Series[key] = series;
                TouchCachedSeries(key);
                return;
            }

            // Evicts from the least-recently-used front until fewer than 8 remain, so at most 8
            // series are held after the insert. The null check stops the loop if Lru is empty
            // while Series is not.
            while (ys.Series.Count >= 8)
            {
                var oldest = ys.Lru.First;
                if (oldest == null)
                {
                    break;
                }

                var evictedKey = oldest.Value;
                ys.Lru.RemoveFirst();
                ys.Series.Remove(evictedKey);
                ys.Nodes.Remove(evictedKey);
            }

            ys.Series[key] = series;
            ys.Nodes[key] = ys.Lru.AddLast(key);
        }
    }

    /// <summary>
    /// Has no lock of its own, so callers must hold ys.SyncRoot. Unknown keys are ignored.
    /// </summary>
    private void TouchCachedSeries(CachedSeriesKey key)
    {
        if (!ys.Nodes.TryGetValue(key, out var node))
        {
            return;
        }

        ys.Lru.Remove(node);
        ys.Lru.AddLast(node);
    }
}
