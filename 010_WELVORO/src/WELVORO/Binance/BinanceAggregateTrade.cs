namespace WELVORO.Binance;

/// <summary>Represents an aggregate trade from Binance.</summary>
public sealed record BinanceAggregateTrade(
    long Id,
    long Timestamp,
    decimal Price,
    decimal Quantity,
    bool BuyerIsMaker);
