using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Models;

/// <summary>
/// One instrument of the instrument manager: its resolved properties (overrides applied), the base
/// properties they were built from, the groups that list it and the broker it maps to.
/// </summary>
public sealed record InstrumentDto
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public InstrumentPropertiesDto Resolved { get; init; } = new();
    public InstrumentPropertiesDto Base { get; init; } = new();
    /// <summary>Known only from the Alpaca listing file, with no row of its own in the symbol database.</summary>
    public bool IsListingOnly { get; init; }
    public bool IsCustom { get; init; }
    public bool HasOverride { get; init; }
    public string AssetClass { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string[] GroupIds { get; init; } = [];
    public string? BrokerId { get; init; }
    public string? FeedMarket { get; init; }
    /// <summary>Which trading-hours layer applies; set only where the builder is given a describer.</summary>
    public TradingHoursResolution? TradingHours { get; init; }
}

/// <summary>The instruments of a catalog query, in symbol order.</summary>
public sealed record InstrumentCatalogResponse
{
    public List<InstrumentDto> Instruments { get; init; } = [];
    public int Count { get; init; }
}

/// <summary>How many instruments each broker that the symbol database names can trade.</summary>
public sealed record InstrumentCatalogStatusResponse
{
    public Dictionary<string, int> InstrumentsByBroker { get; init; } = [];
    public int AlpacaListings { get; init; }
}

/// <summary>One symbol's properties in a market; Exact is false when they are the defaults of an unknown symbol.</summary>
public sealed record SymbolDetailsResponse
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public bool Exact { get; init; }
    public InstrumentPropertiesDto Properties { get; init; } = new();
}

/// <summary>Assigns a saved trading-hours definition to an instrument; a blank id clears the assignment.</summary>
public sealed record AssignTradingHoursRequest
{
    public string? DefinitionId { get; init; }
}
