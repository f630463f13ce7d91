using System;
using WELVORO.Indicators;

namespace WELVORO.Screener.Indicators;

/// <summary>One (user-visible column, indicator instance, indicator-output key) triple, with an extractor that yields the column's current value.</summary>
public sealed class ScreenerIndicatorColumn
{
    private readonly Func<decimal?> _extractor;

    /// <summary>
    /// Internal, so columns can only be built inside this assembly.
    /// </summary>
    internal ScreenerIndicatorColumn(
        string columnId,
        string indicatorKey,
        IIndicator<decimal> indicator,
        string outputKey,
        Func<decimal?> extractor)
    {
        ColumnId = columnId;
        IndicatorKey = indicatorKey;
        Indicator = indicator;
        OutputKey = outputKey;
        // The extractor is stored, not run here. Each Extract call runs it again, so the value
        // follows the indicator's current state, and a null result passes through unchanged.
        _extractor = extractor;
    }

    /// <summary>Stable column identifier (e.g., <c>"indicator.rsi"</c>).</summary>
    public string ColumnId { get; }

    /// <summary>The (user-visible) indicator key — e.g., <c>"rsi"</c> or <c>"ultimate_rsi"</c>.</summary>
    public string IndicatorKey { get; }

    public IIndicator<decimal> Indicator { get; }

    /// <summary>Output-key for multi-output indicators, e.g. <c>"k"</c> and <c>"d"</c> for Stochastic. Empty for single-output indicators.</summary>
    public string OutputKey { get; }

    /// <summary>Extract the column's value via the supplied extractor.</summary>
    public decimal? Extract() => _extractor();
}
