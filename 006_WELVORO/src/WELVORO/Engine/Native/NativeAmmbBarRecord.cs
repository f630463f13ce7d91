/*
 * Defines an immutable value record for one bar: timestamp, timeframe and source kinds,
 * open-high-low-close prices, volume and optional extra fields.
 */
using System;

namespace WELVORO.Engine.Native;

/// <summary>
/// Ask prices, bid and ask volumes and source count default to zero when omitted, while the
/// volume-weighted average price defaults to null.
/// </summary>
public readonly record struct NativeAmmbBarRecord(
    DateTime Timestamp,
    NativeAmmbTimeframeType TimeframeType,
    NativeAmmbBarSourceType SourceType,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume,
    decimal AskOpen = 0m,
    decimal AskHigh = 0m,
    decimal AskLow = 0m,
    decimal AskClose = 0m,
    long BidVolume = 0L,
    long AskVolume = 0L,
    long SourceCount = 0L,
    decimal? VolumeWeightedAveragePrice = default
);
