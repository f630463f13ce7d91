namespace WELVORO.Binance;

/// <summary>
/// The bar size of a Binance history download. Tick downloads aggregate trades; second, minute
/// and daily downloads read klines.
/// </summary>
public enum BinanceDownloadResolution
{
    Tick,
    Second,
    Minute,
    Hour,
    Daily,
}
