/*
 * Plain data types for the results of a portfolio run: overall and per-strategy metrics, risk
 * violations, rolling-window robustness figures, and equity and exposure time series. None of the
 * types has logic. Every property is init-only, so its value is set once when the object is built
 * and only read afterwards. Nullable members may be left null. The equity series must carry its
 * sampling contract string.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Optimization.Portfolio;

public sealed class PortfolioMetricsSummary
{
    public decimal StartingEquity { get; init; }

    public decimal FinalEquity { get; init; }

    public decimal TotalReturnPct { get; init; }

    public decimal MaxDrawdownPct { get; init; }

    public decimal MaxStepJumpPct { get; init; }

    public decimal TimeWeightedTradeProfit { get; init; }

    public decimal WinRate { get; init; }

    public decimal ProfitFactor { get; init; }

    public int TotalTrades { get; init; }

    /// <summary>
    /// These ratio and volatility fields are nullable, so a summary can leave them out. The
    /// non-nullable fields above default to zero when unset.
    /// </summary>
    public decimal? SharpeRatio { get; init; }

    public decimal? SortinoRatio { get; init; }

    public decimal? CalmarRatio { get; init; }

    public decimal? AnnualizedVolatilityPct { get; init; }

    public decimal? AvgGrossExposure { get; init; }

    public decimal? MaxGrossExposure { get; init; }

    public decimal? AvgConcurrentPositions { get; init; }

    public int? MaxConcurrentPositions { get; init; }
}

public sealed class StrategyMetricsSummary
{
    public required string StrategyId { get; init; }

    public decimal StartingEquity { get; init; }

    public decimal FinalEquity { get; init; }

    public decimal TotalReturnPct { get; init; }

    public decimal MaxDrawdownPct { get; init; }

    public decimal TimeWeightedTradeProfit { get; init; }

    public decimal ProfitFactor { get; init; }

    public decimal WinRate { get; init; }

    public int TotalTrades { get; init; }
}

public sealed class RiskViolation
{
    public required string Code { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// Value and Threshold are double, unlike the decimal metrics, and either one may be null.
    /// </summary>
    public double? Value { get; init; }

    public double? Threshold { get; init; }

    public required string Severity { get; init; }
}

public sealed class RobustnessSummary
{
    public int WindowCount { get; init; }

    public double MedianReturnPct { get; init; }

    public double WorstReturnPct { get; init; }

    public double StabilityScore { get; init; }

    /// <summary>
    /// Windows has no required modifier, so it stays null unless an initializer sets it.
    /// </summary>
    public List<RobustnessWindow> Windows { get; init; }
}

public sealed class RobustnessWindow
{
    public DateTime WindowStartUtc { get; init; }

    public DateTime EvaluationStartUtc { get; init; }

    public DateTime EvaluationEndUtc { get; init; }

    public double ReturnPct { get; init; }
}

public sealed class PortfolioEquitySeries
{
    /// <summary>
    /// JsonRequired makes System.Text.Json throw when this property is missing from the input. The
    /// required modifier is enforced only in compiled object initializers.
    /// </summary>
    [JsonRequired]
    public required string SamplingContract { get; init; }

    /// <summary>The contract PortfolioBacktestEngine writes: one closing equity per UTC date.</summary>
    public const string ClosedBarMarkOnTimestampUnion = "daily_utc_last_equity";

    public required List<PortfolioEquityPoint> Points { get; init; }
}

public readonly record struct PortfolioEquityPoint(
    DateTime Timestamp,
    decimal Equity);

public sealed class PortfolioExposureSeries
{
    public required List<PortfolioExposurePoint> Points { get; init; }
}

/// <summary>
/// Each point records the minimum, maximum and average of both gross exposure and concurrent
/// positions at its timestamp.
/// </summary>
public readonly record struct PortfolioExposurePoint(
    DateTime Timestamp,
    decimal MinGrossExposure,
    decimal MaxGrossExposure,
    decimal AvgGrossExposure,
    int MinConcurrentPositions,
    int MaxConcurrentPositions,
    decimal AvgConcurrentPositions);
