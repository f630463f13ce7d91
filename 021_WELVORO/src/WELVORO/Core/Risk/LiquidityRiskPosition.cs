/*
 * Holds one position's liquidity-risk inputs as a sealed record whose properties can be set only
 * when it is created. Numeric measures are nullable, so a missing value stays distinct from zero.
 * Text fields default to empty strings rather than null.
 */
using System.Collections.Immutable;

namespace WELVORO.Core.Risk;

public sealed record LiquidityRiskPosition
{
    public string Id { get; init; } = "";
    public string Symbol { get; init; } = "";
    public string AssetClass { get; init; } = "";
    public string LiquidityPoolId { get; init; } = "";
    public string QuantityUnit { get; init; } = "";
    public double? SignedQuantity { get; init; }
    public double? GrossNotional { get; init; }
    public double? AverageDailyVolume { get; init; }
    public double? DailyVolatility { get; init; }
    public double? FullSpreadBps { get; init; }
    public bool FullSpreadIsAssumed { get; init; }
    public string UnavailableReason { get; init; } = "";
    public bool Excluded { get; init; }
    public bool DealerQuoted { get; init; }
    public double? StressFullSpreadBps { get; init; }
    public double? WorstGapReturn { get; init; }
    public double? WorstDailyReturn { get; init; }
}
