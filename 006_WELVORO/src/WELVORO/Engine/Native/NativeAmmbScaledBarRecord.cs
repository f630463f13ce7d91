/*
 * Holds one bar as an immutable value with integer prices, a volume, an unsigned divisor and
 * optional ask-side and average-price fields.
 */
using System;

namespace WELVORO.Engine.Native
{
    /// <summary>
    /// Equality compares all seventeen fields by value; omitted trailing arguments become zero, or
    /// null for the average price.
    /// </summary>
    public readonly record struct NativeAmmbScaledBarRecord(
        DateTime Timestamp,
        NativeAmmbTimeframeType TimeframeType,
        NativeAmmbBarSourceType SourceType,
        int Open,
        int High,
        int Low,
        int Close,
        long Volume,
        uint PriceDivisor,
        int AskOpen = 0,
        int AskHigh = 0,
        int AskLow = 0,
        int AskClose = 0,
        long BidVolume = 0,
        long AskVolume = 0,
        long SourceCount = 0,
        int? VolumeWeightedAveragePrice = null);
}
