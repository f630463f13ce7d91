/*
 * Maps a screener column key to its chart placement and fixed value range, and assembles the
 * column catalog from quote fields plus plugin indicators. BuildColumnSpec tests the lowercased
 * key against the stem table first, then a second marker, then the default panel. Build gathers,
 * deduplicates and sorts the plugin indicator entries.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Builds the screener column catalog (quote fields plus one indicator column
/// per distinct plugin indicator type) and resolves the chart panel and value
/// range of a column from its key.
/// </summary>
public static partial class ScreenerColumnCatalog
{
    /// <summary>
    /// The table is scanned in order and the first stem found anywhere in the key wins, so longer
    /// stems must precede their prefixes. For example, a key containing stkst takes -100..0 here
    /// rather than the -100..100 of the later stk.
    /// </summary>
    private static readonly (string TokenStem, double Min, double Max)[] IndicatorRanges =
    [
        ("rsi", 0, 100),
        ("stostc", 0, 100),
        ("stostoc", 0, 100),
        ("stostsc", 0, 100),
        ("stostct", 0, 100),
        ("stosttc", -100, 100),
        ("stostst", -100, 100),
        ("stosttt", 0, 100),
        ("stostcc", 0, 100),
        ("stkst", -100, 0),
        ("stktt", -100, 0),
        ("stk", -100, 100),
    ];

    internal static ColumnSpec BuildColumnSpec(string? columnKey, string? defaultPanelId,
        bool? hasSecondaryPanel)
    {
        string normalized = (columnKey ?? string.Empty).ToLowerInvariant();
        foreach ((string tokenStem, double min, double max) in IndicatorRanges)
        {
            if (!normalized.Contains(tokenStem, StringComparison.Ordinal))
            {
                continue;
            }

            return new ColumnSpec(1, true, min, max, false);
        }

        if (normalized.Contains(Resources.ProviderCatalog.BXS(), StringComparison.Ordinal))
        {
            return new ColumnSpec(1, false, null, null, false);
        }

        if (!string.Equals(defaultPanelId, Resources.ProviderCatalog.Bg(), StringComparison.OrdinalIgnoreCase))
        {
            return new ColumnSpec(null, false, null, null, false);
        }

        // Only an explicit false means a single panel; null counts as dual.
        bool isDual = hasSecondaryPanel != false;
        return new ColumnSpec(null, false, null, null, isDual);
    }

    public static ScreenerColumnCatalogResponse Build(PluginAlgorithmLoader? pluginLoader)
    {
        var indicators = new List<ScreenerIndicatorColumnCatalogEntry>();
        if (pluginLoader != null)
        {
            // The set starts empty because the list has no entries yet. Duplicates are detected by
            // plugin Type, ignoring case, and the first definition of each Type is kept.
            var seen = new HashSet<string>(
                indicators.Select(x => x.Token),
                StringComparer.OrdinalIgnoreCase);
            foreach (PluginIndicatorCatalogEntry definition in pluginLoader.GetIndicatorCatalogEntries())
            {
                if (!seen.Add(definition.Type))
                {
                    continue;
                }

                indicators.Add(CreateIndicatorEntry(definition, pluginLoader));
            }
        }

        // Entries are sorted by token, ignoring case, so catalog order does not depend on plugin
        // enumeration order. With a null loader the list stays empty, but quote fields are still
        // returned.
        indicators = [
            .. indicators.OrderBy(x => x.Token, StringComparer.OrdinalIgnoreCase)
        ];

        return new ScreenerColumnCatalogResponse
        {
            QuoteFields = BuildQuoteFields(),
            Indicators = indicators,
        };
    }
}
