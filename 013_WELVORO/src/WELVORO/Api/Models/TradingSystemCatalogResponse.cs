namespace WELVORO.Api.Models;

/// <summary>The trading-system catalog: whether its systems are ready, and the systems in catalog order.</summary>
public sealed record TradingSystemCatalogResponse
{
    public string PluginStatus { get; init; } = string.Empty;
    public string PluginMessage { get; init; } = string.Empty;
    public List<TradingSystemCatalogItemDto> Systems { get; init; } = [];
}
