namespace WELVORO.Api.Models;

/// <summary>
/// Symbols found for a screener market. Symbols come from local data and catalogs, Instruments from
/// a broker search; Error carries a failed search's message alongside whatever was found.
/// </summary>
public sealed record ScreenerSymbolCatalogResponse
{
    public string Market { get; init; } = string.Empty;
    public int TotalMatches { get; init; }
    public List<ScreenerSymbolEntry> Symbols { get; init; } = [];
    public List<ScreenerSymbolEntry> Instruments { get; init; } = [];
    public string? Error { get; init; }
}

public sealed record ScreenerSymbolEntry
{
    public required string Symbol { get; init; }
    public string? Market { get; init; }
    public string? AssetClass { get; init; }
    public string? Name { get; init; }
}
