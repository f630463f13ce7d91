/*
 * Immutable record describing one indicator's settings, with every public property optional and
 * null when not supplied.
 */
using System.Collections.Generic;
namespace WELVORO.Api.Models;
public sealed record StandaloneAlertIndicator
{
    private readonly Dictionary<string, string>? values;
    public string? Id { get; init; }
    public string? PanelId { get; init; }
    public string? PanelTitle { get; init; }
    public int? Period { get; init; }
    public string? Type { get; init; }
    public int? FastPeriod { get; init; }
    public int? SlowPeriod { get; init; }
    public int? SignalPeriod { get; init; }
    public string? CalculationStyle { get; init; }
    public bool? IncludeInPriceScale { get; init; }
    public string? CustomType { get; init; }
    public string? Parameters { get; init; }
    /// <summary>
    /// Nullable decimal, so an unset deviation (null) stays distinct from an explicit zero.
    /// </summary>
    public decimal? StdDev { get; init; }
}
