using System.IO;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

/// <summary>
/// Backtesting execution engine that replays historical market data for trading algorithms.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Loads the primary replay surface for one symbol.
    ///
    /// The start of the window is moved forward to the time the symbol was added, when that is later.
    /// Bars are taken from the loader's cache when it holds them; otherwise coarse timeframes load
    /// their source bars through the loader and standard timeframes load their own bars directly.
    /// Every bar must carry the resolved timeframe, and only bars inside the window are kept.
    /// </summary>
    private async Task<List<Bar>> LoadReplayBarsAsync(
        SymbolConfig symbol,
        DateTime from,
        DateTime to,
        bool inclusiveEnd,
        CancellationToken cancellationToken)
    {
        var dataLoader = GetDataLoader(symbol.Symbol);
        // Bars from before the symbol was added are never replayed.
        if (symbol.AddedAtUtc is { } addedAt && addedAt > from)
            from = addedAt;

        var resolvedTimeframe = ResolveReplayTimeframe(symbol);
        // An inclusive end becomes one tick past `to` for the loaders, which take an exclusive
        // end. For example, 10:00 inclusive is passed as 10:00 plus one tick. DateTime.MaxValue is
        // left as is because AddTicks would throw there.
        var endExclusive = inclusiveEnd && to < DateTime.MaxValue ? to.AddTicks(1) : to;
        IReadOnlyList<Bar>? cachedBars;
        if (dataLoader is IBarCacheLookup lookup &&
            lookup.TryGetCachedBars(symbol.Symbol, from, endExclusive, resolvedTimeframe, out cachedBars) &&
            cachedBars != null)
        {
            foreach (var bar in cachedBars)
            {
                // Every cached bar is checked, including ones outside the window, so a mismatch
                // anywhere fails the load.
                if (bar.Timeframe != resolvedTimeframe)
                    throw new InvalidDataException(
                        $"Replay data for symbol '{symbol.Symbol}' expected timeframe {resolvedTimeframe} but yielded {bar.Timeframe}.");
            }

            // Cached bars are filtered with the same window rule as loaded bars.
            return cachedBars.Where(IsInReplayWindow).ToList();
        }

        IAsyncEnumerable<Bar> bars = SourceBarResolution.IsCoarse(resolvedTimeframe)
            ? dataLoader.LoadSourceBarsAsync(
                symbol.Symbol,
                resolvedTimeframe,
                from,
                endExclusive,
                cancellationToken)
            : SourceBarResolution.LoadStandard(
                dataLoader,
                symbol.Symbol,
                resolvedTimeframe,
                from,
                endExclusive,
                cancellationToken);

        var materialized = new List<Bar>();
        await foreach (var bar in bars)
        {
            if (bar.Timeframe != resolvedTimeframe)
                throw new InvalidDataException(
                    $"Replay data for symbol '{symbol.Symbol}' expected timeframe {resolvedTimeframe} but yielded {bar.Timeframe}.");

            if (IsInReplayWindow(bar))
                materialized.Add(bar);
        }

        return materialized;

        // This captures `from` after the move to AddedAtUtc, so the window starts at the later of
        // the two.
        bool IsInReplayWindow(Bar bar) =>
            bar.Timestamp >= from && (inclusiveEnd ? bar.Timestamp <= to : bar.Timestamp < to);
    }

    /// <summary>Loads the primary bars of every symbol in <paramref name="runUniverse"/> and normalizes them for backtest replay.</summary>
    public async Task<List<(Symbol Symbol, IReadOnlyList<Bar> BarsPrimary)>> LoadHistoryPrimaryForRunAsync(
    BacktestConfig cfg,
    IReadOnlyList<SymbolConfig> runUniverse,
    DateTime from,
    CancellationToken cancellationToken)
    {
        var list = await LoadBacktestPrimaryBarsAsync(cfg, runUniverse, from, cancellationToken).ConfigureAwait(false);
        for (var i = 0; i < list.Count; i++)
        {
            var (symbol, bars) = list[i];
            // Each entry is replaced in place, so the order of symbols is kept.
            list[i] = (symbol, NormalizeSourceBarsForBacktest(symbol, bars));
        }

        return list;
    }

    /// <summary>
    /// Advances the tick stream of <paramref name="cursor"/> until a tick is accepted.
    /// Returns <c>false</c> when there is no stream or it is exhausted.
    /// </summary>
    private static async ValueTask<bool> MoveNextAcceptedTickAsync(TickStreamCursor cursor)
    {
        // A null enumerator returns false without reading, and rejected ticks are skipped until
        // one is accepted.
        while (cursor.Enumerator != null && await cursor.Enumerator.MoveNextAsync())
        {
            var tick = cursor.Enumerator.Current;
            var cached = CachedTickData.FromTick(tick);
            if (TryAcceptTick(cursor, tick, in cached))
                return true;
        }

        return false;
    }
}
