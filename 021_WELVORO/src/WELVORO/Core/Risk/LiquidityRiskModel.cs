using System;
using System.Collections.Generic;

namespace WELVORO.Core.Risk;

/// <summary>
/// Tuning parameters for the liquidity-risk model.
/// </summary>
public sealed record LiquidityRiskSettings
{
    /// <summary>
    /// Participation rate assumed against average daily trading volume (ADTV).
    /// </summary>
    public double ParticipationRate { get; init; } = 0.10;

    /// <summary>Multiplier applied to ADTV in stressed scenarios.</summary>
    public double StressVolumeMultiplier { get; init; } = 0.50;

    /// <summary>Multiplier applied to the dealer-spread assumption in stressed scenarios.</summary>
    public double StressSpreadMultiplier { get; init; } = 2.0;

    /// <summary>Multiplier applied to daily volatility in stressed scenarios.</summary>
    public double StressVolatilityMultiplier { get; init; } = 1.5;

    /// <summary>Coefficient used in the market impact formula.</summary>
    public double ImpactCoefficient { get; init; } = 0.5;

    /// <summary>Stop-out level, in percent.</summary>
    public double StopOutLevelPct { get; init; } = 50.0;

    /// <summary>
    /// Optional dealer spread assumption in basis points.
    /// </summary>
    public double? DealerSpreadAssumptionBps { get; init; } = null;

    /// <summary>
    /// Each settings instance gets its own default list of horizons, in days and ascending.
    /// </summary>
    public IReadOnlyList<int> HorizonDays { get; init; } = [1, 3, 5, 10, 20];
}

/// <summary>
/// Input payload for the liquidity-risk model.
/// </summary>
public sealed record LiquidityRiskInput
{
    /// <summary>
    /// If left unset, this is DateOnly.MinValue.
    /// </summary>
    public DateOnly AsOf { get; init; }
    public string ReportingCurrency { get; init; } = "USD";
    /// <summary>
    /// Defaults to an empty array, so an input built without positions reads as empty rather than
    /// null. Record equality compares this list by reference, so two inputs with equal positions in
    /// different lists are unequal.
    /// </summary>
    public IReadOnlyList<LiquidityRiskPosition> Positions { get; init; } = Array.Empty<LiquidityRiskPosition>();
    public LiquidityRiskSettings Settings { get; init; } = new LiquidityRiskSettings();
}
