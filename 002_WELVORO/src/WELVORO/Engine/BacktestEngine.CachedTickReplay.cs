/*
 * Replays ticks from per-symbol caches in time order, then runs order fills for an accepted tick.
 * ReplayCachedTicksAsync moves each state forward by at most one accepted tick through
 * TryAdvanceCachedTickAsync. That method walks the cached index and hands each tick to
 * TryApplyTick, which checks symbol, timestamp agreement and ordering. A tick that updates price
 * becomes the state's current tick. Volume-only forex ticks only feed volume into the
 * consolidators. The loader helpers send forex symbols on replay-capable loaders to
 * replay-specific streams and caches, and all other symbols to the ordinary ones.
 * ProcessPriceFillPassesFor runs the fill passes for one symbol in a fixed order.
 */
using System.IO;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

/// <summary>
/// Event-driven backtesting engine that processes ticks chronologically.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// States are advanced one after another and the result is discarded, so a state whose cache is
    /// used up keeps whatever current tick it already had.
    /// </summary>
    private static async Task ReplayCachedTicksAsync(IReadOnlyList<sl> states, CancellationToken cancellationToken)
    {
        foreach (var state in states)
            _ = await TryAdvanceCachedTickAsync(state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true as soon as one tick is accepted, and false when the cache runs out first; with
    /// no cache of either kind the call returns A(state) instead.
    /// </summary>
    private static ValueTask<bool> TryAdvanceCachedTickAsync(sl state, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // CachedTickData wins over CachedTicks when both exist; a null count means neither cache
        // is present.
        var tickCount = state.CachedTickData?.Count ?? state.CachedTicks?.Count;
        if (!tickCount.HasValue)
            return A(state);

        // CachedIndex marks the last consumed entry; for example, with CachedIndex 1 and a count
        // of 3, only index 2 is still tried.
        while (state.CachedIndex + 1 < tickCount.Value)
        {
            var index = ++state.CachedIndex;
            // With precomputed data, the Tick object comes from CachedCallbackTicks and may be
            // null; otherwise it comes from CachedTicks and the data is built from it with
            // FromTick.
            var tick = state.CachedTickData is null
                ? state.CachedTicks![index]
                : state.CachedCallbackTicks?[index];
            var data = state.CachedTickData?[index] ?? CachedTickData.FromTick(tick!);

            // Rejected ticks have already advanced the index, so they are never retried.
            if (TryApplyTick(state, tick, in data))
                return ValueTask.FromResult(true);
        }

        return ValueTask.FromResult(false);
    }

    /// <summary>
    /// Throws InvalidDataException when the tick's symbol or timestamp disagrees, or when time goes
    /// backwards; equal timestamps are allowed. Returns true only when the tick updates price and
    /// becomes current.
    /// </summary>
    private static bool TryApplyTick(sl state, Tick? tick, in CachedTickData data)
    {
        if (tick is not null)
        {
            if (tick.Symbol != state.Config.Symbol)
                throw new InvalidDataException(
                    hX + state.Config.Symbol + hx + tick.Symbol + Co);

            // The Tick object and its precomputed data must describe the same instant, but this is
            // checked only when a Tick object exists.
            if (tick.Timestamp != data.Timestamp)
                throw new InvalidDataException(
                    hY + state.Config.Symbol + hy + hZ + data.Timestamp.ToString(Cy) + hz + tick.Timestamp.ToString(Cy) + Co);
        }

        // In-order by timestamp.
        if (state.LastTimestamp is { } last && data.Timestamp < last)
            throw new InvalidDataException(
                IA + state.Config.Symbol + Ia + data.Timestamp.ToString(Cy) + IB + last.ToString(Cy) + Co);

        // Without a regular bar schedule, every tick counts as inside the bar session.
        state.CurrentTickInBarSession = state.RegularBarSchedule?.IsMarketOpen(state.Config.Symbol.Ticker, data.Timestamp) ?? true;

        if (!ShouldProcessTickPrice(
                state.Config.Symbol,
                state.Config.DataResolution,
                state.BaseConsolidator,
                data,
                state.CurrentTickInBarSession,
                state.CalendarTickConsolidators))
        {
            // LastTimestamp also advances for skipped ticks, so the ordering check still covers
            // them.
            state.LastTimestamp = data.Timestamp;
            return false;
        }

        state.CurrentTick = tick;
        state.CurrentTickData = data;

        // The bounds are inclusive; the flag records that at least one accepted tick fell inside
        // the requested range.
        if (data.Timestamp >= state.RequestedStartDate && data.Timestamp <= state.RequestedEndDate)
            state.HasRequestedIntervalObservation = true;

        return true;
    }

    /// <summary>
    /// Returns false for volume-only ticks, after applying their volume to the consolidators
    /// when the tick lies in the bar session.
    /// </summary>
    private static bool ShouldProcessTickPrice(
        Symbol symbol,
        Timeframe timeframe,
        TickConsolidator? consolidator,
        in CachedTickData tick,
        bool inBarSession = true,
        IReadOnlyList<TickConsolidator>? calendarConsolidators = null)
    {
        if (tick.UpdatesPrice)
            return true;

        // With additional intraday price updates, a tick is volume-only only at non-intraday,
        // non-tick timeframes, such as daily bars. Without them, only forex quote ticks are
        // volume-only.
        var volumeOnly = tick.HasAdditionalIntradayPriceUpdates
            ? !timeframe.IsIntraday && !timeframe.IsTick
            : symbol.Market == Market.Forex && tick.TickType == TickType.Quote;
        if (!volumeOnly)
            return true;

        // Volume is applied only for in-session forex ticks that update volume; other volume-only
        // ticks are dropped without touching any consolidator.
        if (!inBarSession || symbol.Market != Market.Forex || !tick.UpdatesVolume)
            return false;

        consolidator?.UpdateVolumeOnly(tick);

        if (calendarConsolidators is not null)
        {
            foreach (var calendarConsolidator in calendarConsolidators)
                calendarConsolidator.UpdateVolumeOnly(tick);
        }

        return false;
    }

    /// <summary>
    /// True only for forex precious metals at intraday bar timeframes; the tick timeframe is
    /// excluded.
    /// </summary>
    private static bool IsIntradayPreciousMetalForex(Symbol symbol, Timeframe timeframe)
        => symbol.Market == Market.Forex &&
           symbol.AssetClass == AssetClass.PreciousMetal &&
           timeframe.IsIntraday &&
           !timeframe.IsTick;

    /// <summary>
    /// Appends the bars completed by this tick in consolidator order; a single tick can close bars
    /// in several consolidators.
    /// </summary>
    private static void UpdateConsolidators(
        Symbol symbol,
        List<TickConsolidator> consolidators,
        in CachedTickData tick,
        bool updateIntradayBarCloseVolume,
        List<Bar> completedBars)
    {
        foreach (var consolidator in consolidators)
        {
            if (UpdateConsolidator(consolidator, symbol, tick, updateIntradayBarCloseVolume, out var completedBar))
                completedBars.Add(completedBar);
        }
    }

    private static bool UpdateConsolidator(
        TickConsolidator consolidator,
        Symbol symbol,
        in CachedTickData tick,
        bool updateIntradayBarCloseVolume,
        out Bar completedBar,
        BarVolumeKind? barVolumeKind = null)
    {
        // When intraday close volume is not being updated, the explicit-field overload is used
        // with three false flags, and barVolumeKind is ignored.
        if (!updateIntradayBarCloseVolume)
            return consolidator.Update(symbol, tick.Timestamp, tick.BarPrice, tick.Size, false, false, false, tick.SourceTickCount, out completedBar);

        return consolidator.Update(symbol, in tick, out completedBar, barVolumeKind);
    }

    /// <summary>
    /// Flushes the pending bar of every consolidator into <paramref name="completedBars"/>.
    /// Under the source bid/ask spread model, and for bars ending after <paramref name="sessionEndUtc"/>,
    /// the flushed bar is handed to <c>e</c> instead.
    /// </summary>
    private void FlushPendingIntradayBars(
        SymbolConfig symbolConfig,
        List<TickConsolidator> consolidators,
        DateTime sessionEndUtc,
        List<Bar> completedBars)
    {
        foreach (var consolidator in consolidators)
        {
            var completed = consolidator.FlushBar();
            // FlushBar gives null when no bar is pending, and those consolidators are skipped.
            if (completed is null)
                continue;

            if (symbolConfig.SpreadModel == ExecutionSpreadModel.SourceBidAsk || completed.EndTime > sessionEndUtc)
            {
                e(completed);
                continue;
            }

            completedBars.Add(completed);
        }
    }

    private static IAsyncEnumerable<Tick> LoadTicks(
        IDataLoader loader,
        Symbol symbol,
        DateTime start,
        DateTime end,
        CancellationToken cancellationToken)
    {
        // Forex symbols on replay-capable loaders use the replay stream; every other case uses
        // LoadTicksAsync.
        if (symbol.Market == Market.Forex && loader is ITickReplayDataLoader replaySource)
            return replaySource.LoadTicksForReplayAsync(symbol, start, end, cancellationToken);

        return loader.LoadTicksAsync(symbol, start, end, cancellationToken);
    }

    private static bool TryGetCachedTickData(
        IDataLoader loader,
        Symbol symbol,
        DateTime start,
        DateTime end,
        out IReadOnlyList<CachedTickData>? ticks)
    {
        ticks = null;
        // A forex replay loader without replay cache lookup reports no cache, even if it also
        // implements ITickCacheLookup.
        if (symbol.Market == Market.Forex && loader is ITickReplayDataLoader)
        {
            return loader is ITickReplayCacheLookup replayCacheLookup
                ? replayCacheLookup.TryGetCachedTickDataForReplay(symbol, start, end, out ticks)
                : false;
        }

        return loader is ITickCacheLookup cacheLookup
            ? cacheLookup.TryGetCachedTickData(symbol, start, end, out ticks)
            : false;
    }

    private static bool TryGetCachedTicks(
        IDataLoader loader,
        Symbol symbol,
        DateTime start,
        DateTime end,
        out IReadOnlyList<Tick>? ticks)
    {
        ticks = null;
        // Forex replay loaders never supply Tick-object caches, so forex replay relies on
        // TryGetCachedTickData alone.
        if (symbol.Market == Market.Forex && loader is ITickReplayDataLoader)
            return false;

        if (loader is not ITickCacheLookup lookup)
            return false;

        return lookup.TryGetCachedTicks(symbol, start, end, out ticks);
    }

    /// <summary>
    /// Runs the fill passes of a cached tick for one symbol: protection orders, pending non-market
    /// orders, new market orders, then the marks of open trades.
    /// </summary>
    private void ProcessPriceFillPassesFor(Symbol targetSymbol, in CachedTickData tickData)
    {
        e(tickData.Timestamp);
        C(targetSymbol, in tickData);

        // The execution time and the observed mid, bid and ask are set on wj before any fill pass
        // runs at this tick.
        wj.SetExecutionTime(tickData.Timestamp);
        wj.ObserveTickExecutionPrices(
            targetSymbol,
            tickData.Timestamp,
            tickData.MidPrice,
            tickData.BidPrice,
            tickData.AskPrice);

        A(targetSymbol, tickData.Timestamp);

        // Protection orders run first, then pending non-market orders, then new market orders.
        // Each pass is skipped when wj reports nothing to process, and the pass results are
        // discarded.
        if (wj.HasProtectionOrders(targetSymbol))
            _ = wj.ProcessProtectionOrdersAtTick(
                targetSymbol,
                tickData.Timestamp,
                tickData.MidPrice,
                tickData.BidPrice,
                tickData.AskPrice);

        if (wj.HasPendingNonMarketOrders(targetSymbol))
            _ = wj.ProcessPendingOrdersAtTick(
                targetSymbol,
                tickData.Timestamp,
                tickData.MidPrice,
                tickData.BidPrice,
                tickData.AskPrice,
                null);

        B(targetSymbol, in tickData);

        if (wj.HasNewMarketOrdersAtTick(targetSymbol, tickData.Timestamp))
            wj.ProcessNewMarketOrdersAtTick(
                targetSymbol,
                tickData.Timestamp,
                tickData.MidPrice,
                tickData.BidPrice,
                tickData.AskPrice);

        if (wj.HasOpenTrades(targetSymbol))
        {
            // Open trades are marked with the bid and ask returned by ResolveExecutionBidAsk
            // rather than the raw tick quotes.
            var (bidForTrades, askForTrades) = ResolveExecutionBidAsk(
                targetSymbol,
                tickData.MidPrice,
                tickData.BidPrice,
                tickData.AskPrice);

            wj.UpdateOpenTrades(
                targetSymbol,
                tickData.MidPrice,
                bidForTrades,
                askForTrades);
        }
    }
}
