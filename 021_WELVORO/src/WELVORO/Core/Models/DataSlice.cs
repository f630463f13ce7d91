using System;
using System.Collections.Generic;

namespace WELVORO.Core.Models;

/// <summary>
/// Represents a synchronized snapshot of market data at a specific time.
/// All bars and ticks in this slice share the same timestamp.
/// </summary>
public sealed class DataSlice
{
    /// <summary>
    /// The time of this data slice. All contained data should have this timestamp.
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Bars for each requested (Symbol, Timeframe) tuple, if available.
    /// Missing data indicates the bar data hasn't been loaded yet at this time.
    /// </summary>
    public IReadOnlyDictionary<(Symbol, Timeframe), Bar> Bars { get; init; } =
        new Dictionary<(Symbol, Timeframe), Bar>();

    /// <summary>
    /// Gets a bar by symbol and timeframe. Returns null if not present.
    /// </summary>
    public Bar? GetBar(Symbol symbol, Timeframe timeframe) =>
        Bars.GetValueOrDefault((symbol, timeframe));

    /// <summary>
    /// Checks if a specific bar is present in this slice.
    /// </summary>
    public bool HasBar(Symbol symbol, Timeframe timeframe) =>
        Bars.ContainsKey((symbol, timeframe));
}
