/*
 * Immutable record describing one historical strategy signal: its side, time, stage, reasons and
 * optional price levels.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

public sealed record TradingSystemHistoricalExampleDto
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Summary { get; init; }

    public required string Side { get; init; }

    public required DateTime SignalTimeUtc { get; init; }

    public required decimal Stage { get; init; }

    public required IReadOnlyList<string> Reasons { get; init; }

    public required IReadOnlyList<TradingSystemExampleReasonDto> ReasonDetails { get; init; }

    /// <summary>
    /// Like the other price levels below, it must be assigned, but null is allowed.
    /// </summary>
    public required decimal? Entry { get; init; }

    public required decimal? StopLoss { get; init; }

    public required decimal? Target1 { get; init; }

    public required decimal? Target2 { get; init; }

    /// <summary>
    /// Levels are keyed by string, and the record imposes no fixed key set.
    /// </summary>
    public required IReadOnlyDictionary<string, decimal> OverlayLevels { get; init; }
}
