namespace WELVORO.Api.Models;

/// <summary>The market-depth view a live session now has.</summary>
public sealed class LiveMarketDepthResponse
{
    public string SessionId { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public int Levels { get; init; }
    public bool MarketByOrder { get; init; }
}
