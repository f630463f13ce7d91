/*
 * Holds one position's liquidity risk figures as an immutable record whose values can be set only
 * through object initializers or with-expressions. Identifying strings default to empty rather
 * than null, and every numeric measure is nullable, so a result can carry its identity without any
 * computed figures.
 */
namespace WELVORO.Core.Risk;

/// <summary>
/// Being a sealed record, two results with identical property values compare equal.
/// </summary>
public sealed record LiquidityRiskPositionResult
{
    public string Id { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string AssetClass { get; init; } = string.Empty;
    public string LiquidityPoolId { get; init; } = string.Empty;
    public string QuantityUnit { get; init; } = string.Empty;
    /// <summary>
    /// Status reads "ok" unless an initializer overrides it, while Reason stays null unless set.
    /// </summary>
    public string Status { get; init; } = "ok";
    public string? Reason { get; init; }
    /// <summary>
    /// A null measure means it was never assigned, and many measures below come as a plain and a
    /// Stressed pair.
    /// </summary>
    public double? SignedQuantity { get; init; }
    public double? GrossNotional { get; init; }
    public double? AverageDailyVolume { get; init; }
    public double? PoolGrossQuantity { get; init; }
    public double? PositionToAdv { get; init; }
    public double? PoolToAdv { get; init; }
    public double? DailyCapacity { get; init; }
    public double? StressedDailyCapacity { get; init; }
    public double? DaysToLiquidate { get; init; }
    public double? StressedDaysToLiquidate { get; init; }
    public double? TradingSessions { get; init; }
    public double? StressedTradingSessions { get; init; }
    public double? ImpactBps { get; init; }
    public double? StressedImpactBps { get; init; }
    public double? EstimatedCostBps { get; init; }
    public string? SpreadSource { get; init; }
    public double? StressedEstimatedCostBps { get; init; }
    public double? EstimatedCost { get; init; }
    public double? StressedEstimatedCost { get; init; }
    public double? ExitPriceRiskBps { get; init; }
    public double? StressedExitPriceRiskBps { get; init; }
    public double? ExitPriceRisk { get; init; }
    public double? StressedExitPriceRisk { get; init; }
    public double? GapRiskBps { get; init; }
    public double? GapRisk { get; init; }
    public double? WorstDailyReturn { get; init; }
}
