namespace WELVORO.Core.Configuration;

/// <summary>Alpaca's default market-data hosts; the configuration's URL settings override them.</summary>
public static class Alpaca
{
    public const string MarketDataUrl = "https://data.alpaca.markets";
    public const string CryptoMarketDataUrl = "wss://stream.data.alpaca.markets";
}
