/*
 * Immutable record carrying a list of bars with their symbol, timeframe, source and optional
 * sequence.
 */
using WELVORO.Api.Models;

namespace Analytics.Series;

internal sealed record BarBatch(
    int Count,
    List<BarDto> Bars,
    string Symbol,
    long? Sequence,
    string Timeframe,
    string Source);
