/*
 * Loads the bars before a symbol's backtest start. The warmup start is StartDate moved back by
 * WarmupDays, or StartDate itself when that count is zero or negative. Tick sources branch off and
 * return early. Otherwise the keyed lookup is tried first, and the fetch runs only when it misses.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private async Task LoadWarmupDataAsync(
        SymbolConfig symbolConfig,
        BacktestConfig config,
        CancellationToken cancellationToken)
    {
        // Example: WarmupDays 30 moves the start 30 days earlier, while 0 or -5 leaves it at
        // StartDate.
        DateTime warmupStart = config.WarmupDays <= 0
            ? config.StartDate
            : config.StartDate.AddDays(-config.WarmupDays);

        Timeframe sourceResolution = SourceBarResolution.Resolve(symbolConfig.DataResolution, symbolConfig.SourceResolution);
        if (sourceResolution.IsTick)
        {
            await a(config, symbolConfig, warmupStart, cancellationToken);
            return;
        }

        if (config.WarmupDays > 0)
        {
            (DateTime? earliestAvailable, DateTime? _) = we.GetAvailableDateRange(symbolConfig.Symbol, b(symbolConfig));
            // This check only reports; warmupStart is not moved. The day count is clamped at zero
            // when the earliest data lies after StartDate.
            if (earliestAvailable.HasValue && earliestAvailable.Value > warmupStart)
            {
                int availableDays = (config.StartDate - earliestAvailable.Value).Days;
                wg?.LogWarning(StringTable.qm(), symbolConfig.Symbol, config.WarmupDays, warmupStart, earliestAvailable.Value, Math.Max(0, availableDays));
            }
        }

        var cacheKey = A(config, symbolConfig, warmupStart);
        if (A(cacheKey, out List<Bar> bars, (IDataLoader?)null))
        {
            wg?.LogDebug(StringTable.qO(), symbolConfig.Symbol, bars.Count);
        }
        else
        {
            bars = await A(cacheKey, token => A(config, symbolConfig, warmupStart, token), cancellationToken, (IDataLoader?)null);
            // An empty fetch returns before any later step runs.
            if (bars.Count == 0)
            {
                return;
            }
        }

        // A failed check does not stop the method, and the steps below still run.
        if (!A((IReadOnlyList<Bar>)bars, symbolConfig, config))
        {
            C($"{StringTable.qN()}{symbolConfig.Symbol}{StringTable.qn()}{config.StartDate.ToString(StringTable.Dd())}{StringTable.Qh()}{config.EndDate.ToString(StringTable.Dd())}{StringTable.EY()}");
        }

        IReadOnlyList<Bar> preparedBars = A(symbolConfig.Symbol, (IReadOnlyList<Bar>)bars);
        // A copy is made only when the prepared bars are not already a List<Bar>.
        A(preparedBars as List<Bar> ?? preparedBars.ToList(), config, cancellationToken);

        IEnumerable<Symbol> symbols = [symbolConfig.Symbol];
        A(config, symbols);
    }
}
