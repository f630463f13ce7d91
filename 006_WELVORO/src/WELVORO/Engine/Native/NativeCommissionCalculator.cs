/*
 * Declares immutable records and record structs for commission settings, tiers and results, with
 * no calculation logic in them.
 */
namespace WELVORO.Engine.Native;

public readonly record struct NativeCommissionTier(decimal UpToBasis, decimal Rate);

/// <summary>
/// Only Basis, Side and Rate are required; the limit and rounding fields default to zero, Rounding
/// to None, and Tiers to null.
/// </summary>
public sealed record NativeCommissionComponent(
    NativeCommissionBasis Basis,
    NativeCommissionSide Side,
    decimal Rate,
    decimal Minimum = 0m,
    decimal Maximum = 0m,
    decimal MaximumPercentNotional = 0m,
    NativeCommissionRounding Rounding = NativeCommissionRounding.None,
    decimal RoundingIncrement = 0m,
    System.Collections.Generic.IReadOnlyList<NativeCommissionTier>? Tiers = null);

/// <summary>
/// Pairs an amount with a read-only list of per-period basis deltas.
/// </summary>
public readonly record struct NativeCommissionCalculation(decimal Amount, System.Collections.Generic.IReadOnlyList<decimal> PeriodBasisDeltas);

public readonly record struct NativeCommissionAssessment(decimal CumulativeAmount, decimal IncrementalAmount);
