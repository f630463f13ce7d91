/*
 * Positional record grouping bars, warmup bars, the last bar, source ranges, an anchor time and a
 * start index.
 */
using WELVORO.Core.Models;
using Analytics.Series;

namespace Backtesting;

internal sealed record BarWindow(
    IReadOnlyList<Bar> Bars,
    IReadOnlyList<Bar> WarmupBars,
    Bar LastBar,
    IReadOnlyList<BrokerSessionState.SourceRange> SourceRanges,
    DateTime AnchorUtc,
    int StartIndex);
