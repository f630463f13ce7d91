/*
 * Immutable value pairing a trade print with its time, quantity, aggressor side, filter flag and
 * trading date.
 */
using WELVORO.Core.MarketData;
using System;

namespace WELVORO.Data.OrderFlow;

public readonly record struct OrderFlowClassifiedPrint(
    TradePrint Print,
    DateTime TimeUtc,
    decimal Quantity,
    TradeAggressor Side,
    bool Filtered,
    DateOnly TradingDate);
