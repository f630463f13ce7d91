/*
 * Holds one market tick as an immutable value: trade price and size, bid and ask with their sizes,
 * optional trade metadata and nanosecond timestamps, and flags for high/low, open/close and volume
 * updates.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Engine.Native;

/// <summary>
/// A unified, engine-native representation of a market tick.
/// </summary>
public readonly record struct NativeAmmbTickRecord(
    DateTime Timestamp,
    NativeAmmbTickType TickType,
    decimal Price,
    long Size,
    decimal Bid,
    decimal Ask,
    long BidSize,
    long AskSize,
    IReadOnlyList<int> TradeConditions,
    int? TradeCorrection,
    int? TradeExchange,
    string? TradeId,
    long? TradeSequenceNumber,
    long? SipTimestampNanoseconds,
    long? ParticipantTimestampNanoseconds,
    long? TrfTimestampNanoseconds,
    bool UpdatesHighLow,
    bool UpdatesOpenClose,
    bool UpdatesVolume)
{
    /// <summary>
    /// Not a positional parameter, so it can be set only through an object initializer or a with
    /// expression, and it stays 0 when omitted.
    /// </summary>
    public int AggressorCode { get; init; }
}
