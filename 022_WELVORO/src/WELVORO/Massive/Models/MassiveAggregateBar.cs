using System;

namespace WELVORO.Massive.Models;

/// <summary>Aggregate price bar — VWAP and trade count are optional and may be absent.</summary>
public sealed record MassiveAggregateBar(
    string Ticker,
    DateTime TimestampUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume,
    decimal? VolumeWeightedPrice,
    long? TradeCount);
