namespace WELVORO.Binance;

/// <summary>Represents a single OHLCV candlestick from Binance.</summary>
public sealed record BinanceKline(
    long OpenTime,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume,
    long CloseTime);
