namespace WELVORO.Core.Configuration;

/// <summary>The feed name of Alpaca's crypto market data, beside the stock feeds of <see cref="LiveBroker.AlpacaStockFeeds"/>.</summary>
public static class AlpacaMarketDataFeed
{
    public const string Crypto = "crypto";
}
