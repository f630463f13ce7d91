namespace WELVORO.Core.Configuration;

/// <summary>Paths of Alpaca's streams below their hosts.</summary>
public static class AlpacaConstants
{
    /// <summary>Trade-update stream below the trading base URL.</summary>
    public const string StreamPath = "/stream";
    public const string CryptoMarketDataStreamPath = "/v1beta3/crypto/us";
}
