using System;

namespace WELVORO.Alpaca;

/// <summary>Compact Alpaca daily bar projection for liquidity diagnostics.</summary>
public sealed record AlpacaLiquidityDailyBar(
    DateTime TimestampUtc,
    decimal Close,
    decimal Volume);
