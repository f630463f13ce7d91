/*
 * Immutable response record that carries chart bars, indicator series, historical strategy
 * examples and display flags for one instrument, timeframe and system. Every property is required
 * and init-only, so the compiler rejects any object initializer that leaves one unset, and the
 * values cannot change after construction.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

public sealed record TradingSystemExamplesResponse
{
    /// <summary>
    /// A const value that callers can assign to DataSource; it is compiled into any code that
    /// references it.
    /// </summary>
    public const string CTraderDataSource = "ctrader-42781548";

    public required string Instrument { get; init; }

    public required string Timeframe { get; init; }

    public required string SystemKey { get; init; }

    public required string SystemName { get; init; }

    public required string Summary { get; init; }

    public required string IntentSummary { get; init; }

    public required string DataSource { get; init; }

    public required string ModeKey { get; init; }

    public required string ModeLabel { get; init; }

    public required string ModeSummary { get; init; }

    public required string RequestedVariationKey { get; init; }

    public required IReadOnlyDictionary<string, string> Parameters { get; init; }

    public required IReadOnlyList<BarDto> Bars { get; init; }

    public required IReadOnlyList<UiChartIndicatorDto> UiIndicators { get; init; }

    public required IReadOnlyList<ChartIndicatorSeriesDto> ChartIndicators { get; init; }

    public required IReadOnlyList<TradingSystemHistoricalExampleDto> StrategyExamples { get; init; }

    /// <summary>
    /// Kept separately from Bars, and nothing here ties the two together, so the producer must keep
    /// them consistent.
    /// </summary>
    public required int BarCount { get; init; }

    /// <summary>
    /// Required and nullable: the initializer must set it explicitly, but null is an accepted
    /// value.
    /// </summary>
    public required DateTime? ChartStartUtc { get; init; }

    public required DateTime? ChartEndUtc { get; init; }

    public required bool ChartValueAreaVisible { get; init; }

    public required bool VolumeProfileVisible { get; init; }

    /// <summary>
    /// No range check here, so start and count are taken as given.
    /// </summary>
    public required int DesktopSelectionStart { get; init; }

    public required int DesktopSelectionCount { get; init; }
}
