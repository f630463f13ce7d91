using WELVORO.Api.Models;
using WELVORO.InteractiveBrokers;

namespace WalkForwardAudit;

internal static class ScreenerCatalogBuilder
{
    /// <summary>
    /// Adds prefix search results that are not yet in the catalog and returns the rows
    /// ordered by symbol, limited to the requested count.
    /// </summary>
    internal static ScreenerSymbolCatalogResponse BuildCatalog(
        ScreenerSymbolCatalogResponse catalog,
        IReadOnlyList<InteractiveBrokersSymbolSearchResult> prefixMatchedSymbols,
        int take)
    {
        // Existing catalog rows win, and prefix hits only fill gaps. Duplicate symbols already in
        // the catalog make ToDictionary throw.
        var merged = catalog.Symbols.ToDictionary(
            static entry => entry.Symbol,
            StringComparer.OrdinalIgnoreCase);

        foreach (var prefixed in prefixMatchedSymbols)
            merged.TryAdd(prefixed.Symbol, new ScreenerSymbolEntry
            {
                Symbol = prefixed.Symbol,
                Market = catalog.Market,
                AssetClass = prefixed.AssetClass
            });

        return new ScreenerSymbolCatalogResponse
        {
            Market = catalog.Market,
            TotalMatches = Math.Max(catalog.TotalMatches, merged.Count),
            Symbols = merged.Values
                .OrderBy(static entry => entry.Symbol, StringComparer.OrdinalIgnoreCase)
                .Take(take <= 0 ? 100 : Math.Min(take, 5000))
                .ToList()
        };
    }
}
