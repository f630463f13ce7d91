namespace WELVORO.Core.LiveBroker;

/// <summary>The data-feed ids of the brokers whose history the risk services read, in <see cref="TradingVenueIds"/>' spelling.</summary>
public static class LiveBrokerId
{
    public const string AlpacaEquities = TradingVenueIds.Alpaca;
    public const string Binance = TradingVenueIds.Binance;
    public const string Massive = TradingVenueIds.Massive;
    public const string Hyperliquid = "hyperliquid";
}
