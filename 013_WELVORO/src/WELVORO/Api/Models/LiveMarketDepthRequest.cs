namespace WELVORO.Api.Models;

/// <summary>Turns a live session's market-depth view on or off, with its levels and the market-by-order book.</summary>
public sealed class LiveMarketDepthRequest
{
    public bool Enabled { get; init; }
    public int? Levels { get; init; }
    public bool MarketByOrder { get; init; }
}
