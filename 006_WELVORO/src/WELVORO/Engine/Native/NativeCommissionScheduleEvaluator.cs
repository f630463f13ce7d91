/*
 * Holds one validated commission schedule as flat arrays that the constructor builds once, then
 * hands to NativeEngine.Calculate on each evaluation. The constructor makes two passes. The first
 * validates every component and totals its tier rows. The second writes ComponentSpec entries
 * whose offset and count slice a single shared TierEntry array. Calculate and CalculateComponents
 * check the caller's span lengths against ComponentCount, convert the prior-period basis into a
 * reused scratch array, run the engine, and copy deltas and optional per-component amounts back
 * out. Every call overwrites the same instance scratch arrays, so calls on one instance must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Layouts;

namespace WELVORO.Engine.Native;

/// <summary>A direct managed-memory arrangement of one immutable commission catalog snapshot.</summary>
public sealed class NativeCommissionScheduleEvaluator
{
    /// <summary>Maximum commission components accepted by the Native C callback contract.</summary>
    public const int MaximumComponentCount = 64;

    /// <summary>Maximum retained-profit tier rows accepted by the Native C callback contract.</summary>
    public const int MaximumTierCount = 256;

    /// <summary>
    /// One spec per component in input order; each one records where its own rows start in _tiers
    /// and how many there are.
    /// </summary>
    private readonly ComponentSpec[] _components;
    /// <summary>
    /// The tiers of all components concatenated in component order; the total row count is at most
    /// MaximumTierCount.
    /// </summary>
    private readonly TierEntry[] _tiers;
    /// <summary>
    /// Per-call scratch buffers sized to the component count: _priorPaid is filled from the
    /// caller's prior basis, and the other three are read back after the engine returns.
    /// </summary>
    private readonly CompactDecimal[] _priorPaid;
    private readonly CompactDecimal[] _deltas;
    private readonly CompactDecimal[] _raw;
    private readonly CompactDecimal[] _amounts;

    /// <summary>Builds the pinned common-platform layouts from one immutable managed component snapshot.</summary>
    public NativeCommissionScheduleEvaluator(IReadOnlyList<NativeCommissionComponent> components)
    {
        ArgumentNullException.ThrowIfNull(components);
        // An empty list is accepted; it gives ComponentCount 0, and evaluation then returns 0
        // without calling the engine.
        if (components.Count > MaximumComponentCount)
            throw new ArgumentOutOfRangeException(nameof(components), $"The Native commission callback supports at most {MaximumComponentCount} components.");

        _components = new ComponentSpec[components.Count];
        _priorPaid = new CompactDecimal[components.Count];
        _deltas = new CompactDecimal[components.Count];
        _raw = new CompactDecimal[components.Count];
        _amounts = new CompactDecimal[components.Count];

        // The first pass only validates and sums tier counts, so _tiers can be allocated at its
        // exact size before any layout is written.
        int tierTotal = 0;
        for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
        {
            NativeCommissionComponent component = components[componentIndex];
            if (component is null)
                throw new ArgumentException("Native commission components cannot be null.", nameof(components));

            int componentTierCount = component.Tiers?.Count ?? 0;
            // Subtracting from the limit keeps the check free of int overflow; with 200 rows
            // already counted, a component with 57 tiers fails because 57 > 56.
            if (componentTierCount > MaximumTierCount - tierTotal)
                throw new ArgumentOutOfRangeException(nameof(components), $"The Native commission callback supports at most {MaximumTierCount} total tier rows.");

            ValidateComponent(component, componentIndex, nameof(components));
            tierTotal += componentTierCount;
        }

        _tiers = new TierEntry[tierTotal];
        int tierOffset = 0;
        // A null Tiers list counts as zero tiers here, matching the first pass.
        for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
        {
            NativeCommissionComponent component = components[componentIndex];
            IReadOnlyList<NativeCommissionTier> tiers = component.Tiers;
            int tierCount = tiers?.Count ?? 0;
            // Components with 3, 0 and 2 tiers get offsets 0, 3 and 3, with counts 3, 0 and 2.
            _components[componentIndex] = new ComponentSpec(component, tierOffset, tierCount);
            for (int tierIndex = 0; tierIndex < tierCount; tierIndex++)
                _tiers[tierOffset + tierIndex] = new TierEntry(tiers[tierIndex]);
            tierOffset += tierCount;
        }
    }

    /// <summary>Gets the validated commission component count used to size fixed caller spans.</summary>
    public int ComponentCount => _components.Length;

    /// <summary>
    /// Throws ArgumentException naming the component index for the first rule broken. A component
    /// without tiers is checked only for defined enums, non-negative values and an increment that
    /// agrees with its rounding mode.
    /// </summary>
    private static void ValidateComponent(NativeCommissionComponent component, int index, string parameterName)
    {
        if (!Enum.IsDefined(component.Basis) || !Enum.IsDefined(component.Side) || !Enum.IsDefined(component.Rounding))
            throw new ArgumentException($"Native commission component {index} has an unsupported basis, side, or rounding mode.", parameterName);
        if (component.Rate < 0m || component.Minimum < 0m || component.Maximum < 0m
            || component.MaximumPercentNotional < 0m || component.RoundingIncrement < 0m)
            throw new ArgumentException($"Native commission component {index} rate, limits, and rounding increment cannot be negative.", parameterName);
        // Rounding None requires an increment of exactly 0; any other mode requires a positive
        // increment.
        if (component.Rounding == NativeCommissionRounding.None ? component.RoundingIncrement != 0m : component.RoundingIncrement <= 0m)
            throw new ArgumentException($"Native commission component {index} has a rounding increment that does not match its rounding mode.", parameterName);

        IReadOnlyList<NativeCommissionTier> tiers = component.Tiers;
        if (tiers is null || tiers.Count == 0)
            return;

        // A tiered component needs a non-default basis and a zero flat rate, so its tier rates are
        // the only rate source.
        if (component.Basis == default || component.Rate != 0m)
            throw new ArgumentException($"Native commission component {index} combines a graduated tier schedule with an unsupported basis or a flat rate.", parameterName);

        // priorBasis tracks the last bounded UpToBasis, so bounded tiers must strictly increase.
        decimal priorBasis = 0m;
        for (int tierIndex = 0; tierIndex < tiers.Count; tierIndex++)
        {
            NativeCommissionTier tier = tiers[tierIndex];
            // UpToBasis 0 marks an unbounded tier, which is allowed only as the last row. Bounds
            // 100, 500, 0 pass. Bounds 100, 0, 500 fail at tier 1, and so do 100, 100, 0.
            bool openTier = tier.UpToBasis == 0m;
            bool finalTier = tierIndex == tiers.Count - 1;
            if (tier.Rate < 0m || tier.UpToBasis < 0m || (openTier ? !finalTier : tier.UpToBasis <= priorBasis))
                throw new ArgumentException($"Native commission component {index} tier {tierIndex} is invalid.", parameterName);
            priorBasis = tier.UpToBasis != 0m ? tier.UpToBasis : priorBasis;
        }

        // The loop accepts a bounded final tier, so this check is what requires the last row to be
        // open.
        if (tiers[tiers.Count - 1].UpToBasis != 0m)
            throw new ArgumentException($"Native commission component {index} graduated tier schedule must end with an open final tier.", parameterName);
    }

    /// <summary>Evaluates only the terminal quantity-normalized commission total.</summary>
    /// <exception cref="ArgumentException">Thrown when the paired callback spans or one calculation value are invalid.</exception>
    public decimal Calculate(
        decimal quantity,
        decimal quantityInLots,
        decimal notionalInCommissionCurrency,
        bool isBuy,
        ReadOnlySpan<decimal> priorPeriodBasis,
        Span<decimal> periodBasisDeltas)
    {
        // Calculate passes empty spans for the optional outputs, so CalculateComponents skips
        // writing them and repeats these length checks itself.
        if (priorPeriodBasis.Length != ComponentCount)
            throw new ArgumentException("Prior-paid span length must equal the Native schedule component count.", nameof(priorPeriodBasis));
        if (periodBasisDeltas.Length != ComponentCount)
            throw new ArgumentException("Delta span length must equal the Native schedule component count.", nameof(periodBasisDeltas));

        return CalculateComponents(quantity, quantityInLots, notionalInCommissionCurrency, isBuy,
            priorPeriodBasis, periodBasisDeltas, Span<decimal>.Empty, Span<decimal>.Empty);
    }

    /// <summary>
    /// Evaluates the terminal total and optionally writes deterministic pre-cap and post-cap amounts
    /// in schedule order. Each optional span must match the component count.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown when any span shape or value is invalid.</exception>
    public decimal CalculateComponents(
        decimal quantity,
        decimal quantityInLots,
        decimal notionalInCommissionCurrency,
        bool isBuy,
        ReadOnlySpan<decimal> priorPeriodBasis,
        Span<decimal> periodBasisDeltas,
        Span<decimal> rawComponentAmounts,
        Span<decimal> componentAmounts)
    {
        if (priorPeriodBasis.Length != ComponentCount)
            throw new ArgumentException("Prior-paid span length must equal the Native schedule component count.", nameof(priorPeriodBasis));

        if (periodBasisDeltas.Length != ComponentCount)
            throw new ArgumentException("Delta span length must equal the Native schedule component count.", nameof(periodBasisDeltas));

        // Each optional output is skipped when empty; otherwise its length must equal the
        // component count exactly.
        if (!rawComponentAmounts.IsEmpty && rawComponentAmounts.Length != ComponentCount)
            throw new ArgumentException("Raw-component span length must equal the Native schedule component count.", nameof(rawComponentAmounts));

        if (!componentAmounts.IsEmpty && componentAmounts.Length != ComponentCount)
            throw new ArgumentException("Post-cap component span length must equal the Native schedule component count.", nameof(componentAmounts));

        // With no components the engine is not called, and the zero-length delta span needs no
        // writes.
        if (ComponentCount == 0)
            return 0m;

        // Converts into the reused _priorPaid array instead of allocating; each input passes
        // through CompactDecimal.FromDecimal before the engine sees it.
        for (int componentIndex = 0; componentIndex < ComponentCount; componentIndex++)
            _priorPaid[componentIndex] = CompactDecimal.FromDecimal(priorPeriodBasis[componentIndex]);

        // Results are read back from _deltas, _raw and _amounts after this returns.
        decimal total = NativeEngine.Calculate(quantity, quantityInLots, notionalInCommissionCurrency, isBuy,
            _components, _tiers, _priorPaid, _deltas, _raw, _amounts);

        // Deltas are always copied out. The scratch arrays are overwritten by the next call, so
        // every output must be copied before returning.
        for (int componentIndex = 0; componentIndex < ComponentCount; componentIndex++)
            periodBasisDeltas[componentIndex] = _deltas[componentIndex].ToDecimal();
        if (!rawComponentAmounts.IsEmpty)
            for (int componentIndex = 0; componentIndex < ComponentCount; componentIndex++)
                rawComponentAmounts[componentIndex] = _raw[componentIndex].ToDecimal();
        if (!componentAmounts.IsEmpty)
            for (int componentIndex = 0; componentIndex < ComponentCount; componentIndex++)
                componentAmounts[componentIndex] = _amounts[componentIndex].ToDecimal();

        return total;
    }
}
