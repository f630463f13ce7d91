using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// One walk-forward window: its in-sample, purge and out-of-sample spans, the parameters the
/// in-sample optimization chose, and the in-sample and out-of-sample results.
/// </summary>
public sealed class WalkForwardWindow
{
    public int WindowNumber { get; set; }

    /// <summary>Zero-based position of the window; negative for a window without a number.</summary>
    [JsonIgnore]
    public int Index => WindowNumber - 1;

    public DateTime InSampleStart { get; set; }
    public DateTime InSampleEnd { get; set; }
    public DateTime PurgeGapStart { get; set; }
    public DateTime PurgeGapEnd { get; set; }
    public DateTime OutOfSampleStart { get; set; }
    public DateTime OutOfSampleEnd { get; set; }
    public string Status { get; set; } = "Pending";
    public string? Error { get; set; }
    public double InSampleMetric { get; set; }
    public double OutOfSampleMetric { get; set; }
    public double? BacktestDegradationPct { get; set; }
    public Dictionary<string, object>? OptimizedParameters { get; set; }
    public string? OptimizationId { get; set; }
    public string? InSampleBacktestId { get; set; }
    public string? ValidationBacktestId { get; set; }
    public WalkForwardBacktestSummary? InSampleSummary { get; set; }
    public WalkForwardBacktestSummary? ValidationSummary { get; set; }
}

/// <summary>The headline figures of one backtest inside a walk-forward window.</summary>
public sealed record WalkForwardBacktestSummary
{
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    public int TotalTrades { get; init; }
    public double? WinRate { get; init; }
    public double? ProfitFactor { get; init; }
}

/// <summary>The spans of one window, as a preview shows them before anything runs.</summary>
public sealed record WalkForwardWindowPreview
{
    public int WindowNumber { get; init; }
    public DateTime InSampleStart { get; init; }
    public DateTime InSampleEnd { get; init; }
    public DateTime PurgeGapStart { get; init; }
    public DateTime PurgeGapEnd { get; init; }
    public DateTime OutOfSampleStart { get; init; }
    public DateTime OutOfSampleEnd { get; init; }
}

public sealed record WalkForwardWindowPreviewResponse
{
    public int RequestedWindows { get; init; }
    public int WindowCount { get; init; }
    public string? CountMismatchError { get; init; }
    public List<WalkForwardWindowPreview> Windows { get; init; } = [];
}

/// <summary>The optimization and backtests a finished window produced.</summary>
public sealed record WalkForwardWindowArtifactsDto
{
    public int WindowNumber { get; init; }
    public string? OptimizationId { get; init; }
    public string? InSampleBacktestId { get; init; }
    public string? ValidationBacktestId { get; init; }

    public static WalkForwardWindowArtifactsDto From(WalkForwardWindow window) => new()
    {
        WindowNumber = window.WindowNumber,
        OptimizationId = window.OptimizationId,
        InSampleBacktestId = window.InSampleBacktestId,
        ValidationBacktestId = window.ValidationBacktestId,
    };
}

/// <summary>The minimum in-sample trade count a candidate needs, and the most trades any candidate had.</summary>
public sealed class WalkForwardInSampleTradeRule
{
    public int MinimumTrades { get; set; }
    public int? MostTrades { get; set; }
}
