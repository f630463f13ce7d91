namespace WELVORO.CTrader.Writers;

/// <summary>
/// One decoded tick with a timestamp in milliseconds and a price.
/// </summary>
public readonly record struct RawTick(long TimestampMs, decimal Price);
