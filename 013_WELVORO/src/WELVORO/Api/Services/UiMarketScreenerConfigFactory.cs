using WELVORO.Screener.Models;

namespace WELVORO.Api.Services;

public static partial class UiMarketScreenerConfigFactory
{
    /// <summary>Trimmed, upper-cased, without blanks and repeats, in request order.</summary>
    private static IEnumerable<string> NormalizeSymbols(IEnumerable<string> symbols) => symbols
        .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
        .Select(symbol => symbol.Trim().ToUpperInvariant())
        .Distinct(StringComparer.Ordinal);

    private static string NormalizeOptionalGroupValue(string value) => value.Trim();

    private static ScreenerGroupSpec CreateGroupSpec(string groupId, string title, int order) =>
        new() { GroupId = groupId, Title = title, Order = order };

    /// <summary>One row a symbol, its id the group id and the symbol, so a symbol may stand in two groups.</summary>
    private static void AddRows(List<ScreenerRowSpec> rows, IEnumerable<string> symbols, string groupId,
        string market, string timeframe, int lookbackBars)
    {
        foreach (var symbol in symbols)
        {
            rows.Add(new ScreenerRowSpec
            {
                RowId = groupId + ":" + symbol,
                Symbol = symbol,
                Market = market,
                Timeframe = timeframe,
                LookbackBars = lookbackBars,
                GroupId = groupId
            });
        }
    }
}
