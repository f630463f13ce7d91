namespace WELVORO.Core.Risk;

/// <summary>
/// One horizon's result. Record equality compares every field. Fractions stay null when AUM-at-Risk
/// is unavailable, while the notionals default to zero.
/// </summary>
public sealed record LiquidityRiskHorizon
{
    /// <summary>Horizon label in days (e.g. 1, 5, 10, 30).</summary>
    public int Days { get; init; }

    /// <summary>
    /// Liquidatable notional in account currency.
    /// </summary>
    public double LiquidatableNotional { get; init; }

    /// <summary>
    /// Stressed liquidatable notional in account currency.
    /// </summary>
    public double StressedLiquidatableNotional { get; init; }

    /// <summary>
    /// Liquidatable FRACTION of AUM-at-Risk at this horizon (0..1). Optional —
    /// null when AUM-at-Risk is unavailable.
    /// </summary>
    public double? LiquidatableFraction { get; init; }

    /// <summary>Stressed variant.</summary>
    public double? StressedLiquidatableFraction { get; init; }
}
