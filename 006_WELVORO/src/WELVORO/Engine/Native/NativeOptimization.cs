// Purpose: Represent deterministic optimization scoring and selection contracts through the native ABI.
// Owns: ABI-facing native optimization input and result structures.

using System.Runtime.InteropServices;

namespace WELVORO.Engine.Native;

/// <summary>
/// Sequential layout keeps the fields in declared order for the native side; each HasX int is
/// paired with the value after it, standing in for a nullable double, which is not blittable.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeOptimizationCriterionInput
{
    public int MetricKind;
    public int Goal;
    public double Weight;
    public int HasMinValue;
    public double MinValue;
    public int HasMaxValue;
    public double MaxValue;
    public double RawValue;
}

/// <summary>
/// Declared unsafe because it carries a raw pointer to the criteria.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeOptimizationFitnessInput
{
    public int TotalTrades;
    public int HasMinimumTrades;
    public int MinimumTrades;
    /// <summary>
    /// The pointer carries no length, so CriteriaCount must match the array it points to, and that
    /// memory must stay fixed and alive while the struct is in use.
    /// </summary>
    public NativeOptimizationCriterionInput* Criteria;
    public int CriteriaCount;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativeOptimizationFitnessResult
{
    public double Fitness;
    public int CriteriaFailed;
    public int FailedMetricKind;
    public int FailureKind;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeOptimizationFailureScoreInput
{
    public double UnconstrainedMetric;
    public int TotalTrades;
    public int HasMinimumTrades;
    public int MinimumTrades;
    public int IsTerminalFailure;
    public int StoppedOut;
    public int StoppedEarly;
    public double MaxDrawdownPct;
    public double PenaltyBase;
    public double PenaltyScale;
    /// <summary>
    /// Same pointer and count pairing as in the fitness input.
    /// </summary>
    public NativeOptimizationCriterionInput* Criteria;
    public int CriteriaCount;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativeOptimizationGenerationSettings
{
    public int PopulationSize;
    public int EliteCount;
    public double MutationRate;
    public int TournamentSize;
    public int EnableDiversityControls;
    public double MinimumDiversityRatio;
    public double DiversityMutationBoost;
    public double ImmigrantFraction;
    public double DiversityRatio;
}

/// <summary>
/// bool is not blittable, so flag-like fields such as DiversityControlsApplied are declared int to
/// keep the layout blittable.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NativeOptimizationGenerationSettingsResult
{
    public int PopulationSize;
    public int EliteCount;
    public double EffectiveMutationRate;
    public int EffectiveTournamentSize;
    public int ImmigrantsToInject;
    public int DiversityControlsApplied;
}
