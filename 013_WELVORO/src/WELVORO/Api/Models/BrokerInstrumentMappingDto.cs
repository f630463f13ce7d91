namespace WELVORO.Api.Models;

/// <summary>
/// How one instrument (Market and Symbol) is traded at a broker: the broker, the broker's own
/// market (null reads as the broker itself) and the market its data feed uses.
/// </summary>
public sealed record BrokerInstrumentMappingDto
{
    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string BrokerId { get; init; } = string.Empty;
    public string? BrokerMarket { get; init; }
    public string? FeedMarket { get; init; }
}
