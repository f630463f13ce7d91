/*
 * Holds the output of a liquidity risk run as a record with init-only properties. It pairs
 * per-position results, horizons, funding accounts and diagnostics with portfolio-level counts,
 * gross notionals and optional measures.
 */
namespace WELVORO.Core.Risk;

public sealed record LiquidityRiskResult
{
    /// <summary>
    /// Defaults to RiskEngines.LiquidityVersion when an initializer leaves it unset, so a result
    /// always has a model version unless one is set explicitly.
    /// </summary>
    public string ModelVersion { get; init; } = RiskEngines.LiquidityVersion;
    public DateOnly AsOf { get; init; }
    /// <summary>
    /// Defaults to "AUD" unless an initializer sets another currency.
    /// </summary>
    public string ReportingCurrency { get; init; } = "AUD";
    public LiquidityRiskSettings Settings { get; init; } = new();
    /// <summary>
    /// Collections default to empty arrays rather than null, so a result built without them can be
    /// enumerated directly.
    /// </summary>
    public IReadOnlyList<LiquidityRiskPositionResult> Positions { get; init; } = Array.Empty<LiquidityRiskPositionResult>();
    public IReadOnlyList<LiquidityRiskHorizon> Horizons { get; init; } = Array.Empty<LiquidityRiskHorizon>();

    /// <summary>
    /// Counts and gross notionals are plain values, so they read as zero when not set.
    /// </summary>
    public int ModeledPositionCount { get; init; }
    public int UnavailablePositionCount { get; init; }
    public int ExcludedPositionCount { get; init; }
    public int QuotedPositionCount { get; init; }
    public double QuotedGrossNotional { get; init; }
    public int UnvaluedPositionCount { get; init; }
    public double KnownGrossNotional { get; init; }
    public double ModeledGrossNotional { get; init; }
    public double UnavailableGrossNotional { get; init; }
    public double ExcludedGrossNotional { get; init; }
    /// <summary>
    /// These measures start as null, which stays distinct from a computed zero. Most of them come
    /// in plain and stressed pairs.
    /// </summary>
    public double? CoverageFraction { get; init; }
    public double? ModeledMaximumDays { get; init; }
    public double? StressedModeledMaximumDays { get; init; }
    public double? PortfolioDays { get; init; }
    public double? StressedPortfolioDays { get; init; }
    public double? EstimatedCost { get; init; }
    public double? StressedEstimatedCost { get; init; }
    public double? ExitPriceRisk { get; init; }
    public double? StressedExitPriceRisk { get; init; }
    public double? LiquidityAdjustedLoss { get; init; }
    public double? StressedLiquidityAdjustedLoss { get; init; }
    public double? GapRisk { get; init; }
    public double? WorstDayLoss { get; init; }
    public IReadOnlyList<LiquidityFundingAccount> Funding { get; init; } = Array.Empty<LiquidityFundingAccount>();
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}
