/*
 * Holds one chart indicator as plain data: a type, plus optional periods, band width, style,
 * free-form parameters and display flags, each left null when not sent.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

public sealed record UiChartIndicatorDto
{
    /// <summary>
    /// Because this is required, System.Text.Json rejects an indicator object that omits it.
    /// </summary>
    public required string Type { get; init; }
    public string? Id { get; init; }
    public string? PanelId { get; init; }
    public string? PanelTitle { get; init; }
    public int? Period { get; init; }
    public int? FastPeriod { get; init; }
    public int? SlowPeriod { get; init; }
    public int? SignalPeriod { get; init; }
    public double? StdDev { get; init; }
    public string? CalculationStyle { get; init; }
    public Dictionary<string, string>? Parameters { get; init; }
    public bool? Visible { get; init; }
    public bool? IncludeInPriceScale { get; init; }
}
