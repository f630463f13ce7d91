/*
 * Runs a backtest for a set of symbols. It sorts them, moves the load start back by the warmup
 * days, loads bars for each symbol and logs the total bar count. It then passes the bars, the
 * config, an empty symbol-to-date map and each symbol's data resolution to RunInternalAsync.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    public async Task RunAsync(
        BacktestConfig config,
        IReadOnlyList<SymbolConfig> symbols,
        CancellationToken ct = default)
    {
        // The ordinal sort gives a fixed symbol order whatever the input order or culture.
        var orderedSymbols = symbols
            .OrderBy(s => s.Symbol.ToString(), StringComparer.Ordinal)
            .ToList();

        DateTime runStartForIndicators;
        // With WarmupDays 5, bars load from five days before StartDate; zero or negative warmup
        // loads from StartDate.
        if (config.WarmupDays > 0)
        {
            runStartForIndicators = config.StartDate.AddDays(-config.WarmupDays);
        }
        else
        {
            runStartForIndicators = config.StartDate;
        }

        var barsBySymbol = await LoadBarsAsync(config, orderedSymbols, runStartForIndicators, ct);

        // Counts are summed as long so that many large symbols cannot overflow int.
        var totalBars = barsBySymbol.Sum(x => (long)x.Bars.Count);
        _logger?.LogInformation(
            "Engine backtest: total bars loaded {TotalBars} for symbols {SymbolCount}",
            totalBars,
            orderedSymbols.Count);

        // ToDictionary throws if two configs share a Symbol.
        var symbolTimeframes = orderedSymbols.ToDictionary(s => s.Symbol, s => s.DataResolution);

        RunInternalAsync(
            barsBySymbol,
            config,
            new Dictionary<Symbol, DateTime>(),
            config.FillMarketOrdersOnBarClose,
            ct,
            symbolTimeframes);
    }
}
