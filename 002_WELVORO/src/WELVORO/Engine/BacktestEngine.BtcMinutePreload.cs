/*
 * Loads the bars each symbol needs before replay. Each symbol starts from the warmup start or, if
 * added later, from its AddedAtUtc, and its bars come through GetOrLoadPreloadAsync under a key
 * built from config, symbol and start. Each symbol ends up in exactly one of three lists: returned
 * with bars, without data, or skipped for coverage. Summary warnings are written after the loop.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    public async Task<List<(Symbol Symbol, IReadOnlyList<Bar> Bars)>> PreloadBtcMinutesAsync(
        BacktestConfig config,
        IReadOnlyList<SymbolConfig> symbols,
        CancellationToken cancellationToken,
        DateTime warmupStart)
    {
        var result = new List<(Symbol, IReadOnlyList<Bar>)>(symbols.Count);
        var skipped = new List<Symbol>();
        var withoutData = new List<Symbol>();
        foreach (var symbolCfg in symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A symbol added after warmupStart starts at its add time; warmup from 1 Jan and an
            // add on 10 Jan gives 10 Jan.
            var preloadStart = symbolCfg.AddedAtUtc is { } addedAt && addedAt > warmupStart
                ? addedAt
                : warmupStart;
            if (config.WarmupDays > 0)
            {
                var availableStart = GetDataProvider(symbolCfg.Symbol)
                    .GetAvailableDateRange(symbolCfg.Symbol, SelectTypeByHistoryMode(symbolCfg)).Item1;
                if (availableStart.HasValue && availableStart.Value > warmupStart)
                {
                    // TimeSpan.Days truncates, so data starting 3.5 days before StartDate reports
                    // 3d, and data after StartDate is clamped to 0 in the log.
                    var availableDays = (config.StartDate - availableStart.Value).Days;
                    _logger?.LogWarning("[Preload] {Symbol}: {WarmupDays}d of warmup requested but data starts at {First:d} — only {Days}d available.",
                        symbolCfg.Symbol, config.WarmupDays, availableStart.Value, Math.Max(0, availableDays));
                }
            }

            var key = CreatePreloadKey(config, symbolCfg, preloadStart);
            var bars = await GetOrLoadPreloadAsync(
                key,
                ct => LoadPreloadBarsAsync(config, symbolCfg, preloadStart, ct),
                cancellationToken,
                _cache != null && _cache.TryGetValue(symbolCfg.Symbol, out var p) ? p : null);

            // Symbols with no bars are reported separately and are never checked for coverage.
            if (bars.Count == 0)
            {
                withoutData.Add(symbolCfg.Symbol);
                continue;
            }

            // Currency-conversion-only symbols are kept whatever their coverage.
            if (!symbolCfg.IsCurrencyConversionOnly && !HasSufficientCoverage(bars, symbolCfg, config))
            {
                skipped.Add(symbolCfg.Symbol);
                continue;
            }
            result.Add((symbolCfg.Symbol, bars));
        }

        if (skipped.Count > 0)
            Warn($"[Preload] Skipped {string.Join(", ", skipped)} ({config.StartDate:d} → {config.EndDate:d}) — no coverage.");
        if (result.Count == 0)
            Warn($"[Preload] No symbol had data available for {config.StartDate:d} → {config.EndDate:d}.");
        if (withoutData.Count > 0)
            ReportSymbolsWithoutData(config, withoutData);
        return result;
    }
}
