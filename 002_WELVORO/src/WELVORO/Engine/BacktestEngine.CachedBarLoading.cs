using System.Runtime.CompilerServices;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Returns cached bars for the key, or joins (or starts) the shared in-flight load for it.
    /// The cache is kept per data loader.
    /// </summary>
    private async Task<List<Bar>> LoadBarsCachedAsync(
        BarCacheKey cacheKey, Func<CancellationToken, Task<List<Bar>>> load, CancellationToken ct, IDataLoader? loader)
    {
        ct.ThrowIfCancellationRequested();

        // A null loader falls back to the engine's default loader, so calls without one share that
        // loader's cache.
        var cache = BarCachesByLoader.GetValue(loader ?? _loader, static _ => new BarLoadCache());
        if (TryGetCachedBars(cacheKey, out var cachedBars, loader))
        {
            return cachedBars;
        }

        // Concurrent callers for the same key join one InFlightLoad, so each series is fetched
        // once; ct only governs this caller's wait.
        return await cache.InFlight
            .GetOrAdd(cacheKey, _ => new InFlightLoad<List<Bar>>(load))
            .AwaitAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the cached series for the key, or joins (or starts) the shared in-flight load for it.
    /// </summary>
    private async Task<CachedSeries> LoadSeriesCachedAsync(
        SeriesCacheKey cacheKey, Func<CancellationToken, Task<CachedSeries>> load, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (TryGetCachedSeries(cacheKey, out var cachedSeries))
        {
            return cachedSeries;
        }

        return await _seriesCache.InFlight
            .GetOrAdd(cacheKey, _ => new InFlightLoad<CachedSeries>(load))
            .AwaitAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the outgoing and incoming contract bars for every roll window of each futures symbol
    /// (or only <paramref name="onlySymbol"/> when given), starting no earlier than <paramref name="loadFromUtc"/>.
    /// </summary>
    private async Task LoadFuturesContractBarsAsync(
        Symbol? onlySymbol, BacktestConfig config, DateTime? loadFromUtc, CancellationToken ct)
    {
        if (_futuresStates.Count == 0)
        {
            return;
        }

        foreach (var (symbol, state) in _futuresStates)
        {
            if (onlySymbol != null && symbol != onlySymbol)
            {
                continue;
            }

            var timeframe = _futuresTimeframes.TryGetValue(symbol, out var configuredTimeframe)
                ? configuredTimeframe
                : Timeframe.Minute;

            // Only the first schedule's execution time is used for every roll window of the
            // symbol.
            var executionTime = state.Schedules.Count > 0
                ? state.Schedules[0].ExecutionTime
                : FuturesAutoRollSettings.DefaultExecutionTime;

            foreach (var window in FuturesContinuousContractWindows.ForRolls(
                         GetFuturesRoot(symbol.Ticker),
                         state.Map.Rolls,
                         config.StartDate,
                         config.WarmupDays,
                         config.EndDate,
                         executionTime))
            {
                // Bars load from the later of the two starts: a window opening at day 10 with
                // loadFromUtc at day 15 loads from day 15.
                var fromUtc = loadFromUtc.HasValue && loadFromUtc.Value > window.FromUtc
                    ? loadFromUtc.Value
                    : window.FromUtc;

                // A skipped window keeps its existing ContractBars entry; a start equal to
                // UntilUtc still loads.
                if (fromUtc > window.UntilUtc)
                {
                    continue;
                }

                // Both contracts use the same range so the outgoing and incoming bars cover the
                // same period.
                var fromContractBars = await LoadContractBarsAsync(
                    symbol, window.FromContract, timeframe, fromUtc, window.UntilUtc, ct).ConfigureAwait(false);
                var toContractBars = await LoadContractBarsAsync(
                    symbol, window.ToContract, timeframe, fromUtc, window.UntilUtc, ct).ConfigureAwait(false);

                state.ContractBars[window.RollIndex] = (fromContractBars, toContractBars);
            }
        }
    }
}
