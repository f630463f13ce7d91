/*
 * Record whose value equality covers symbol, period, range, as-of time and bars.
 */
using WELVORO.Core.Models;

namespace Backtesting;

internal sealed record BarSeriesKey(
    string Symbol,
    long Period,
    DateTime FromUtc,
    DateTime ToUtc,
    DateTime? AsOfUtc,
    IReadOnlyList<Bar> Bars);
