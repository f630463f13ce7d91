using System;

namespace WELVORO.Alpaca;

/// <summary>Compact adjusted-close projection.</summary>
public sealed record AlpacaAdjustedDailyClose(
    DateTime TimestampUtc,
    decimal Close);
