/*
 * Loads one symbol's market data between startTime and endTime and returns it as bars ordered by
 * Time. When the source resolution is tick, each tick is turned into compact cached data and
 * either emitted as its own tick bar or fed to a TickConsolidator, whose completed bars and final
 * partial bar are collected. Otherwise source bars are streamed and passed through unchanged, or
 * fed to a BarConsolidator whose BarConsolidated event appends to the same queue.
 */
using System.Runtime.ExceptionServices;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    public async Task<IReadOnlyList<Bar>> LoadAndConsolidateAsync(SymbolConfig symbolConfig, IDataLoader loader, DateTime startTime, DateTime endTime, int historyCapacity)
    {
        var symbol = symbolConfig.Symbol;
        var resolution = SourceBarResolution.Resolve(symbolConfig.DataResolution, symbolConfig.SourceResolution);
        // The initial capacity is capped at 4096, so a large historyCapacity does not preallocate
        // a huge queue; the queue itself still grows without limit.
        var bars = new Queue<Bar>(Math.Min(historyCapacity, 4096));
        // This is the single sink for both paths, and also the BarConsolidated event handler.
        void Add(Bar bar)
        {
            bars.Enqueue(bar);
        }

        if (resolution.IsTick)
        {
            // Тиковые данные кэшируются компактно: decimal/long вместо capital-message объекта на каждый tick.
            var tickConsolidator = symbolConfig.DataResolution.IsTick
                ? null
                : new TickConsolidator(symbolConfig.DataResolution, GetSource(symbol));

            var ticks = tickConsolidator != null
                ? loader.LoadTicksForBarConsolidationAsync(symbol, startTime, endTime)
                : loader.LoadTicksAsync(symbol, startTime, endTime);

            await foreach (var tick in ticks.ConfigureAwait(false))
            {
                // Ticks for other symbols and ticks at or after endTime are dropped, so endTime is
                // exclusive here.
                if (tick.Symbol != symbol || tick.Timestamp >= endTime)
                    continue;

                var cachedTick = CachedTickData.FromTick(tick);
                if (tickConsolidator == null)
                {
                    // A tick bar carries the one tick price as open, high, low and close.
                    Add(new Bar
                    (
                        symbol,
                        cachedTick.Timestamp,
                        cachedTick.BarPrice,
                        cachedTick.BarPrice,
                        cachedTick.BarPrice,
                        cachedTick.BarPrice,
                        cachedTick.Size,
                        Timeframe.Tick,
                        0L,
                        null,
                        null,
                        cachedTick.SizeScale
                    ));
                    continue;
                }

                Bar consolidatedBar = default!;
                // Update returns true only when a bar has completed, and writes it into
                // consolidatedBar through the ref.
                if (tickConsolidator.Update(symbol, ref cachedTick, ref consolidatedBar, BarVolumeSemantics.ResolveKind(symbol)))
                    Add(consolidatedBar);
            }

            // Emits the still-open last bar, if any, which no later tick would complete.
            var lastBar = tickConsolidator?.FlushBar();
            if (lastBar != null)
                Add(lastBar);

            return bars.OrderBy(bar => bar.Time).ToArray();
        }

        var sourceResolution = ResolveSourceResolution(symbolConfig);
        var sourceBars = SourceBarResolution.IsCoarse(sourceResolution)
            ? loader.LoadSourceBarsAsync(symbol, sourceResolution, startTime, endTime)
            : SourceBarResolution.LoadStandard(loader, symbol, sourceResolution, startTime, endTime, CancellationToken.None);

        // A consolidator is only built when the source resolution differs from the target
        // resolution.
        var barConsolidator = ResolveSourceResolution(symbolConfig) == symbolConfig.DataResolution
            ? null
            : new BarConsolidator(symbolConfig.DataResolution, GetSource(symbol));

        if (barConsolidator != null)
            barConsolidator.BarConsolidated += Add;

        await foreach (var sourceBar in sourceBars.ConfigureAwait(false))
        {
            // Unlike ticks, a bar ending exactly at endTime is kept.
            if (sourceBar.Symbol != symbol || sourceBar.EndTime > endTime)
                continue;

            if (barConsolidator == null)
            {
                Add(sourceBar);
                continue;
            }

            barConsolidator.Update(sourceBar);
            barConsolidator.FlushIfCompleted(sourceBar.EndTime);
        }

        // Final flush at endTime, so a bar whose period closes by endTime is still emitted after
        // the stream ends.
        barConsolidator?.FlushIfCompleted(endTime);
        return bars.OrderBy(bar => bar.Time).ToArray();
    }
}
