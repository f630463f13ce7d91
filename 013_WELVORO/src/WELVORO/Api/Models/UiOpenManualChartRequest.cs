/*
 * Carries the body of a request to open a manual chart: trading context, an indicator list, and
 * display and analysis settings, all optional except PreserveIndicators.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Any JSON property without a matching member makes deserialization throw instead of being
/// ignored, so a misspelled field name surfaces as an error.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UiOpenManualChartRequest
{
    public string? Connector { get; init; }
    public string? Account { get; init; }
    public string? Symbol { get; init; }
    public string? Timeframe { get; init; }
    public string? Direction { get; init; }
    public string? OrderType { get; init; }
    public decimal? RiskAmount { get; init; }
    public List<UiChartIndicatorDto>? Indicators { get; init; }
    public string? Theme { get; init; }
    public long? NowAnchorMinutes { get; init; }
    public string? AccountTruth { get; init; }
    public bool? ForceStale { get; init; }
    public string? Message { get; init; }
    public string? Comment { get; init; }
    public DateTime? AnalyzeFromUtc { get; init; }
    public int? AnchorRankDaysMin { get; init; }
    public string? Resolution { get; init; }
    public string? Backend { get; init; }
    public double? AvgPrice { get; init; }
    public string? Theory { get; init; }
    public string? ChartId { get; init; }
    public int? ChartSequence { get; init; }
    public bool? SendChart { get; init; }
    public string? ChartRoute { get; init; }
    /// <summary>
    /// Because this is required, it must appear in the JSON even when false; otherwise
    /// deserialization throws.
    /// </summary>
    public required bool PreserveIndicators { get; init; }
}
