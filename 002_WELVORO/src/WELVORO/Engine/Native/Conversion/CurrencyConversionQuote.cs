namespace WELVORO.Engine.Native.Conversion;

/// <summary>
/// A UTC time-stamped bid/ask quote of a currency conversion route.
/// </summary>
internal readonly record struct CurrencyConversionQuote(
    DateTime Timestamp,
    decimal Bid,
    decimal Ask);
