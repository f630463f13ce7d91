/*
 * Replays one symbol's ticks through the engine for a backtest and loads a recent bar window for
 * history requests. MtfBacktestAsync takes ticks from the cache when it can, otherwise streams
 * them, and hands each tick to ProcessTick together with the shared bar list and an optional
 * consolidator. Any partial bar left in the consolidator is finalized after the last tick.
 * LoadHistoryWindowAsync keeps widening a lookback window until enough bars come back or the data
 * start is reached, then adjusts the result for continuous series.
 */
using System.Runtime.InteropServices;

using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Optimization;

using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Backtest-Engine - historische Tick-Daten durch Algorithmus spielen.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Spielt die Ticks eines Symbols zwischen start und end ab und sammelt die dabei entstehenden Bars.
    /// Liegen die Ticks bereits im Cache, werden sie direkt verwendet, sonst werden sie geladen.
    /// </summary>
    public async Task<List<ReplayBar>> MtfBacktestAsync(SymbolConfig symbolConfig, DateTime start, DateTime end, DateTime recordFrom, CancellationToken ct = default)
    {
        List<ReplayBar> bars = new();
        Timeframe resolution = symbolConfig.DataResolution;
        // The consolidator exists only when order initialization is set and the resolution is not
        // tick-based; otherwise it stays null and nothing is flushed at the end.
        var executionTimeframes = ResolveExecutionTimeframes(symbolConfig);

        // Konsolidator für Non-Tick-Timeframes
        TickConsolidator? consolidator = _orderInit != null && !resolution.IsTick
            ? new TickConsolidator(resolution, GetSymbolSpec(symbolConfig.Symbol))
            : null;

        if (TryLoadCachedTicks(_dataLoader, symbolConfig.Symbol, start, end, out IReadOnlyList<CachedTickData>? cachedTicks) &&
            cachedTicks != null)
        {
            // Sizes the list by the tick count up front, which is an upper bound only if ticks
            // never produce more than one bar each.
            bars.Capacity = cachedTicks.Count;

            foreach (CachedTickData tick in cachedTicks)
                ProcessTick(in tick, symbolConfig, recordFrom, resolution, executionTimeframes, consolidator, bars);
        }
        else
        {
            await foreach (Tick rawTick in StreamTicksAsync(_dataLoader, symbolConfig.Symbol, start, end, ct).WithCancellation(ct))
            {
                CachedTickData tick = CachedTickData.FromTick(rawTick);
                ProcessTick(in tick, symbolConfig, recordFrom, resolution, executionTimeframes, consolidator, bars);
            }
        }

        // Letzten Bar flushen
        Bar? lastFlushedBar = consolidator?.FlushBar();
        if (lastFlushedBar != null)
            FinalizeAggregatedBar(lastFlushedBar);

        return bars;
    }

    /// <summary>
    /// Lädt die letzten barCount Bars eines Symbols vor der aktuellen Zeit.
    /// Das Ladefenster wird verdoppelt, bis genug Bars vorhanden sind oder der Datenbeginn erreicht ist.
    /// </summary>
    public async Task<IReadOnlyList<Bar>> LoadHistoryWindowAsync(Symbol symbol, int barCount)
    {
        // Single throws if no symbol config matches, or if more than one does.
        SymbolConfig symbolConfig = _config.Symbols.Single(s => s.Symbol == symbol);
        IDataLoader dataLoader = GetDataLoader(symbol);
        DateTime endTime = _currentTime;

        (DateTime? dataStartUtc, _) = dataLoader.GetAvailableDateRange(symbol, GetSourceResolution(symbolConfig));

        // When the data begins at or after the current time, there is nothing to load.
        if (dataStartUtc.HasValue && dataStartUtc.Value >= endTime)
            return Array.Empty<Bar>();

        // Tick resolution is treated as one second per bar for the estimate.
        long barTicks = symbolConfig.DataResolution.IsTick
            ? TimeSpan.TicksPerSecond
            : symbolConfig.DataResolution.ToTimeSpan().Ticks;

        // Grobe Schätzung: vierfache Bar-Dauer plus zwei Tage Puffer, mindestens eine Woche
        decimal estimatedTicks = Math.Min((decimal)endTime.Ticks, (decimal)barTicks * barCount * 4m + TimeSpan.TicksPerDay * 2);
        // The multiplication is done in decimal so a large barCount cannot overflow long. Example:
        // 100 one-minute bars gives 400 minutes plus two days, which the seven-day floor raises to
        // seven days.
        long lookbackTicks = Math.Min(endTime.Ticks, Math.Max(TimeSpan.TicksPerDay * 7, (long)estimatedTicks));

        // When the start of the data is unknown, the floor is at most 365 days back, but never
        // earlier than lookback and never below tick zero.
        long dataStartTicks = dataStartUtc.HasValue
            ? dataStartUtc.Value.Ticks
            : Math.Max(0L, endTime.Ticks - Math.Max(lookbackTicks, TimeSpan.TicksPerDay * 365));

        IReadOnlyList<Bar> windowedBars;
        while (true)
        {
            DateTime windowStart = new DateTime(Math.Max(dataStartTicks, endTime.Ticks - lookbackTicks), endTime.Kind);

            if (!symbolConfig.DataResolution.IsTick)
            {
                // For bar resolutions, the window start is aligned to the start of its period but
                // never placed before the data start.
                windowStart = new DateTime(
                    Math.Max(dataStartTicks, GetSymbolSpec(symbol).GetPeriodStart(symbolConfig.DataResolution, windowStart).Ticks),
                    endTime.Kind);
            }

            windowedBars = await LoadLastBarsAsync(symbolConfig, dataLoader, windowStart, endTime, barCount).ConfigureAwait(false);

            if (windowedBars.Count >= barCount || windowStart.Ticks <= dataStartTicks)
                break;

            // Doubling is capped at the span back to the data start, so the next pass reaches
            // dataStartTicks and the loop ends.
            lookbackTicks = Math.Min(
                endTime.Ticks - dataStartTicks,
                lookbackTicks > long.MaxValue / 2 ? long.MaxValue : lookbackTicks * 2);
        }

        if (_continuousSeries.TryGetValue(symbol, out var series))
        {
            // Uses the segment in force just before endTime, so every returned bar is adjusted to
            // that one segment.
            var segment = series.Map.SegmentAt(endTime.AddTicks(-1L));
            return windowedBars.Select(bar => series.Map.Adjust(bar, segment)).ToArray();
        }

        return windowedBars;
    }
}
