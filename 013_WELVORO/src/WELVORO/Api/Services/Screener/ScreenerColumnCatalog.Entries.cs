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

    private static ScreenerIndicatorColumnCatalogEntry CreateIndicatorEntry(PluginIndicatorCatalogEntry definition, PluginAlgorithmLoader pluginLoader) => new()
    {
        Token = definition.Type,
        Label = definition.Label,
        Description = definition.Description,
        Parameters = definition.Parameters.ToList(),
        Panel = BuildColumnSpec(definition.Type, definition.DefaultPanelId, null),
    };
}

/// <summary>
/// Where a column's values are charted: PanelIndex 1 is the secondary panel and null the main one;
/// HasFixedRange marks a bounded oscillator with its Min and Max; IsDual a main-panel column that
/// also gets a secondary panel.
/// </summary>
public sealed record ColumnSpec(int? PanelIndex, bool HasFixedRange, double? Min, double? Max, bool IsDual);
