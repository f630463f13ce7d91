/*
 * Builds the catalog's entries: one quote-field entry per enum value, labelled with the value's
 * name. Indicator entries copy a plugin definition's type, text and parameters and get a panel
 * column spec built from its type and default panel.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerColumnCatalog
{
    /// <summary>One entry per quote field, in the enum's order.</summary>
    private static List<ScreenerQuoteFieldCatalogEntry> BuildQuoteFields() =>
        Enum.GetValues<ScreenerQuoteField>()
            .Select(static field => new ScreenerQuoteFieldCatalogEntry { Field = field, Label = field.ToString() })
            .ToList();

    /// <summary>
    /// ToList copies Parameters, so the entry holds its own list rather than the definition's
    /// collection.
    /// </summary>
    private static ScreenerIndicatorColumnCatalogEntry CreateIndicatorEntry(PluginIndicatorCatalogEntry definition, PluginAlgorithmLoader pluginLoader) => new()
    {
        Token = definition.Type,
        Label = definition.Label,
        Description = definition.Description,
        Parameters = definition.Parameters.ToList(),
        Panel = BuildColumnSpec(definition.Type, definition.DefaultPanelId, null),
    };
}
