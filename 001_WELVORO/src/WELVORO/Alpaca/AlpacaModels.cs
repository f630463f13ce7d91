/*
 * Sealed positional records for price bars: one timestamped open, high, low, close and volume bar,
 * and a batch mapping string keys to bar lists alongside a feed string.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Alpaca;

public sealed record AlpacaOhlcv(
    DateTime TimestampUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume);

public sealed record AlpacaBarsBatch(
    IReadOnlyDictionary<string, IReadOnlyList<AlpacaOhlcv>> Bars,
    string Feed);
