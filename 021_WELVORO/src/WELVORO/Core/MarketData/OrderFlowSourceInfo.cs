/*
 * Immutable record describing an order-flow source: symbol, tick size, synthetic flag, and trade
 * and depth time ranges.
 */
using System;

namespace WELVORO.Core.MarketData;

public sealed record OrderFlowSourceInfo(
    string ProviderId,
    string Symbol,
    decimal? TickSize,
    bool Synthetic,
    DateTime? TradesFromUtc,
    DateTime? TradesToUtc,
    DateTime? DepthFromUtc,
    DateTime? DepthToUtc,
    int DepthLevels,
    string Description);
