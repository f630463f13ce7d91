/*
 * Describes the columns a screener can offer. Quote fields each carry a label. Indicator columns
 * carry a token, a label, an optional description, their parameter definitions and an optional
 * panel spec. Both lists default to empty, so a catalog that nobody fills still has lists rather
 * than nulls.
 */
using WELVORO.Algorithms;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Models;

/// <summary>Columns a screener can show: the quote fields and one entry per plugin indicator type.</summary>
public sealed record ScreenerColumnCatalogResponse
{
    public List<ScreenerQuoteFieldCatalogEntry> QuoteFields { get; init; } = [];
    public List<ScreenerIndicatorColumnCatalogEntry> Indicators { get; init; } = [];
}

public sealed record ScreenerQuoteFieldCatalogEntry
{
    public ScreenerQuoteField Field { get; init; }
    public required string Label { get; init; }
}

public sealed record ScreenerIndicatorColumnCatalogEntry
{
    public required string Token { get; init; }
    public required string Label { get; init; }
    public string? Description { get; init; }
    public List<PluginIndicatorParameterDefinition> Parameters { get; init; } = [];
    public WELVORO.Api.Services.Screener.ColumnSpec? Panel { get; init; }
}
