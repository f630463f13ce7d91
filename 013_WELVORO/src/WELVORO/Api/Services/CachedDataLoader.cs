/*
 * Wraps another IDataLoader with in-memory caches. PreloadAsync reads each symbol's ticks, or its
 * bars in the one base unit the timeframe maps to, once for a period. Later load calls whose range
 * lies inside that period are answered by filtering the stored list. Bars are cached per symbol
 * and unit, ticks per symbol, and a later preload of the same key replaces the earlier list.
 * Requests reaching outside the period, or for data never preloaded, go straight to the wrapped
 * loader and are not cached. The stored lists are shared by all readers and only enumerated after
 * preload.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

/// <summary>
/// A data loader that reads an optimization's bars (or ticks) once and serves every candidate's
/// backtest from memory: a request inside a preloaded period is answered from the cache, any other
/// goes to the wrapped loader.
/// </summary>
public sealed class CachedDataLoader : IDataLoader
{
    private readonly IDataLoader inner;
    private readonly ILogger<CachedDataLoader> logger;
    private readonly ConcurrentDictionary<(Symbol Symbol, Timeframe.TimeframeUnit Unit), CachedSeries<Bar>> bars = new();
    private readonly ConcurrentDictionary<Symbol, CachedSeries<Tick>> ticks = new();

    public CachedDataLoader(IDataLoader inner, ILogger<CachedDataLoader> logger)
    {
        this.inner = inner;
        this.logger = logger;
    }

    /// <summary>The symbols whose tick preload found no ticks.</summary>
    internal IReadOnlyList<Symbol> SymbolsWithoutPreloadedTicks() =>
        ticks.Where(pair => pair.Value.Items.Count == 0).Select(pair => pair.Key).ToList();

    /// <summary>Reads the symbols' data of the timeframe's kind (ticks, seconds, minutes or days) for the period into memory.</summary>
    public async Task PreloadAsync(IReadOnlyList<Symbol> symbols, DateTime startDate, DateTime endDate, Timeframe timeframe, CancellationToken cancellationToken)
    {
        // Symbols are loaded one after another, so a failure or cancellation part-way leaves the
        // earlier symbols cached.
        foreach (var symbol in symbols)
        {
            if (timeframe.IsTick)
            {
                var loaded = new List<Tick>();
                await foreach (var tick in inner.LoadTicksAsync(symbol, startDate, endDate, cancellationToken).ConfigureAwait(false))
                    loaded.Add(tick);
                // An empty list is still stored with its period, so later tick requests inside it
                // return nothing from the cache instead of reaching the wrapped loader.
                // SymbolsWithoutPreloadedTicks finds exactly these entries.
                ticks[symbol] = new CachedSeries<Tick>(startDate, endDate, loaded);
                logger.LogDebug("Preloaded {Count} ticks of {Symbol}", loaded.Count, symbol);
                continue;
            }

            var unit = UnitOf(timeframe);
            var series = new List<Bar>();
            await foreach (var bar in Load(inner, symbol, unit, startDate, endDate, cancellationToken).ConfigureAwait(false))
                series.Add(bar);
            bars[(symbol, unit)] = new CachedSeries<Bar>(startDate, endDate, series);
            logger.LogDebug("Preloaded {Count} {Unit} bars of {Symbol}", series.Count, unit, symbol);
        }
    }

    public IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) =>
        Serve(symbol, Timeframe.TimeframeUnit.Day, startDate, endDate, cancellationToken);

    public IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) =>
        Serve(symbol, Timeframe.TimeframeUnit.Second, startDate, endDate, cancellationToken);

    public IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) =>
        Serve(symbol, Timeframe.TimeframeUnit.Minute, startDate, endDate, cancellationToken);

    /// <summary>
    /// Both bounds are inclusive, in the filter and in Covers, so a request matching the preload
    /// period exactly is served from memory.
    /// </summary>
    public IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) =>
        ticks.TryGetValue(symbol, out var series) && series.Covers(startDate, endDate)
            ? Replay(series.Items.Where(tick => tick.Timestamp >= startDate && tick.Timestamp <= endDate), cancellationToken)
            : inner.LoadTicksAsync(symbol, startDate, endDate, cancellationToken);

    /// <summary>
    /// Availability questions always go to the wrapped loader, never to the cache.
    /// </summary>
    public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date) => inner.HasData(symbol, timeframe, date);

    public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe) => inner.GetAvailableDateRange(symbol, timeframe);

    private IAsyncEnumerable<Bar> Serve(Symbol symbol, Timeframe.TimeframeUnit unit, DateTime startDate, DateTime endDate, CancellationToken cancellationToken) =>
        bars.TryGetValue((symbol, unit), out var series) && series.Covers(startDate, endDate)
            ? Replay(series.Items.Where(bar => bar.Timestamp >= startDate && bar.Timestamp <= endDate), cancellationToken)
            : Load(inner, symbol, unit, startDate, endDate, cancellationToken);

    /// <summary>
    /// Second-based timeframes map to second bars, those ordered at or above Daily to daily bars,
    /// and all others to minute bars.
    /// </summary>
    private static Timeframe.TimeframeUnit UnitOf(Timeframe timeframe) =>
        timeframe.IsSecond ? Timeframe.TimeframeUnit.Second
        : timeframe.CompareTo(Timeframe.Daily) >= 0 ? Timeframe.TimeframeUnit.Day
        : Timeframe.TimeframeUnit.Minute;

    private static IAsyncEnumerable<Bar> Load(IDataLoader loader, Symbol symbol, Timeframe.TimeframeUnit unit, DateTime startDate, DateTime endDate, CancellationToken cancellationToken) => unit switch
    {
        Timeframe.TimeframeUnit.Second => loader.LoadSecondBarsAsync(symbol, startDate, endDate, cancellationToken),
        Timeframe.TimeframeUnit.Day => loader.LoadDailyBarsAsync(symbol, startDate, endDate, cancellationToken),
        _ => loader.LoadMinuteBarsAsync(symbol, startDate, endDate, cancellationToken),
    };

    /// <summary>
    /// The token is checked before each item so a long replay stops promptly, and
    /// EnumeratorCancellation also links a token passed through WithCancellation. The trailing
    /// completed await only gives the async iterator an await.
    /// </summary>
    private static async IAsyncEnumerable<T> Replay<T>(IEnumerable<T> items, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private sealed record CachedSeries<T>(DateTime Start, DateTime End, List<T> Items)
    {
        /// <summary>
        /// A request is covered only when it lies wholly inside the preload period; one ending a
        /// moment after End goes to the wrapped loader for its whole range.
        /// </summary>
        public bool Covers(DateTime startDate, DateTime endDate) => startDate >= Start && endDate <= End;
    }
}

/// <summary>A tick-timeframe optimization replays preloaded ticks; without them every candidate would read the files again.</summary>
internal static class TickSourceOptimizationPolicy
{
    /// <summary>
    /// For tick timeframes this logs, then throws InvalidOperationException listing every preloaded
    /// symbol with no ticks. Symbols never preloaded are not in the tick map, so they are not
    /// checked.
    /// </summary>
    internal static void EnsurePreloadedIfTick(Timeframe timeframe, CachedDataLoader loader, ILogger logger)
    {
        if (!timeframe.IsTick)
            return;
        var missing = loader.SymbolsWithoutPreloadedTicks();
        if (missing.Count == 0)
            return;
        logger.LogWarning("No ticks were found for {Symbols} in the optimization period", string.Join(", ", missing));
        throw new InvalidOperationException("Tick optimization needs ticks for every symbol in the period; none were found for " + string.Join(", ", missing) + ".");
    }
}
