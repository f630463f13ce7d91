using System.Collections.Generic;

namespace WELVORO.Screener.Models;

/// <summary>The row-level slice of a screener instance: the instrument identity (Symbol / Market / Timeframe / SessionTemplate / LookbackBars / GroupId), the link-group colour and the per-(column × plugin) knobs map.</summary>
public sealed record ScreenerRowSpec
{
    public required string RowId { get; init; }
    public required string Symbol { get; init; }
    public required string Market { get; init; }
    public required string Timeframe { get; init; }
    public string? SessionTemplate { get; init; }
    /// <summary>
    /// Used only when LookbackBars is left unset at creation.
    /// </summary>
    public int LookbackBars { get; init; } = 200;
    public string? GroupId { get; init; }

    /// <summary><c>LinkColorId</c> is the row's link-group id (null = none); <c>PerColumnIndicatorParams</c> maps each column to its indicator parameters.</summary>
    public int? LinkColorId { get; init; }
    /// <summary>
    /// Starts empty, not null. Record equality compares this map by reference, so equal contents in
    /// separate maps still make rows differ.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> PerColumnIndicatorParams { get; init; } = new();
}
