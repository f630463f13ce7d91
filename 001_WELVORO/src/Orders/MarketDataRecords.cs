/*
 * Immutable positional records with value equality hold market data: bars, trades and quotes, each
 * with a timestamp.
 */
using System;

namespace Orders;

internal sealed record class Bar2 (
    DateTime TimestampUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume);

internal sealed record Trade (
    DateTime TimestampUtc,
    decimal Price,
    decimal Size,
    long TradeId);

/// <summary>
/// Being a readonly struct, a Quote is copied on assignment.
/// </summary>
internal readonly record struct Quote (
    DateTime TimestampUtc,
    decimal BidPrice,
    decimal AskPrice,
    decimal BidSize,
    decimal AskSize);
