/*
 * Loads the bars for every configured symbol before a backtest runs, and a flag blocks a second
 * load from starting while one is in progress. Tick-sourced symbols are loaded together and then
 * filtered to their requested timeframe. Bar-sourced symbols are loaded one at a time in ordinal
 * ticker order. All bars are merged into one sorted list, and any symbol that got no bars is
 * reported.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private async Task<IReadOnlyList<Bar>> A(BacktestConfig config, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(config, StringTable.gP());
        // While xc is set, a nested or overlapping call fails here. The finally block clears it
        // even when loading throws.
        if (xc)
        {
            throw new InvalidOperationException(StringTable.QJ());
        }
        xc = true;
        try
        {
            A(config, false);
            foreach (SymbolConfig item in config.Symbols)
            {
                // A consolidator is registered only for symbols that are not tick-sourced and
                // whose B result differs from the requested DataResolution.
                if (!WELVORO.Data.Loading.SourceBarResolution.Resolve(item.DataResolution, item.SourceResolution).IsTick && B(item) != item.DataResolution)
                {
                    RegisterConsolidator(item.Symbol, item.DataResolution);
                }
            }
            DateTime utcNow = config.StartDate;
            // A WarmupDays of 5 moves the load start to five days before StartDate. Zero or a
            // negative value keeps StartDate.
            if (config.WarmupDays > 0)
            {
                utcNow = config.StartDate.AddDays(-config.WarmupDays);
            }
            List<Bar> combinedBars = new List<Bar>();
            var enumerable = config.Symbols.Where(e => WELVORO.Data.Loading.SourceBarResolution.Resolve(e.DataResolution, e.SourceResolution).IsTick).OrderBy(e => e.Symbol.Ticker, StringComparer.Ordinal).ToList();
            if (enumerable.Count > 0)
            {
                List<(Symbol, IReadOnlyList<Bar>)> list = await a(config, enumerable, utcNow, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                // ToDictionary throws if the same symbol appears twice among the tick-sourced
                // configs.
                var dictionary = enumerable.ToDictionary((SymbolConfig s) => s.Symbol, (SymbolConfig s) => s.DataResolution);
                foreach (var item2 in list)
                {
                    // Keeps only the bars whose Timeframe equals the symbol's configured
                    // DataResolution.
                    combinedBars.AddRange(item2.Item2.Where(m => m.Timeframe == dictionary[item2.Item1]));
                }
            }
            var enumerable2 = config.Symbols.Where(e =>
                !WELVORO.Data.Loading.SourceBarResolution.Resolve(e.DataResolution, e.SourceResolution).IsTick).OrderBy(e => e.Symbol.Ticker, StringComparer.Ordinal);
            using (var enumerator3 = enumerable2.GetEnumerator())
            {
                while (enumerator3.MoveNext())
                {
                    SymbolConfig symbolConfig = enumerator3.Current;
                    IReadOnlyList<Bar> collection = await A(config, symbolConfig, utcNow, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    combinedBars.AddRange(collection);
                }
            }
            combinedBars.Sort(A);
            List<Symbol> list2 = config.Symbols.Where((SymbolConfig s) => !combinedBars.Any(b => b.Symbol == s.Symbol)).Select((SymbolConfig s) => s.Symbol).ToList();
            if (list2.Count > 0)
            {
                C("WarmUp: " + string.Join(", ", list2) + " used LiveMarketDataSource as fallback");
            }
            return combinedBars;
        }
        finally
        {
            // E runs before the flag is cleared, on both success and failure.
            E();
            xc = false;
        }
    }
}
