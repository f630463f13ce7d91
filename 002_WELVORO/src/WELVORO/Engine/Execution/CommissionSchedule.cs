/*
 * Describes a commission fee schedule as an immutable record and checks that its settings agree
 * with each other. Validate checks the schedule-level settings first: the currency shape, the
 * version, the UTC effective window, the enum values, and the accumulation and settlement policy.
 * It then checks each component and its tiers. It stops at the first violation by throwing
 * InvalidOperationException, with a message that starts with the caller's label. IsEffectiveAt
 * reports whether a UTC timestamp falls inside the window, counting the start but not the end.
 * FixedPerFill builds a single fill-level fixed component, or returns the shared None instance
 * when the amount is zero.
 */
namespace WELVORO.Engine.Execution;

/// <summary>
/// Immutable, versioned fee model. Components assess on a flat rate or on an
/// explicit ordered tier structure. Unknown enum values and malformed schedules
/// deliberately fail validation. Tier ceilings must rise strictly, and only the
/// final tier may be unbounded (a zero ceiling); it must be.
/// </summary>
public sealed record CommissionSchedule
{
    /// <summary>
    /// Shared default instance with no components and every property at its initializer value;
    /// FixedPerFill returns it for a zero amount.
    /// </summary>
    public static CommissionSchedule None { get; } = new();

    public string Currency { get; init; } = string.Empty;
    public string Version { get; init; } = "1.0.0";
    public DateTime EffectiveFromUtc { get; init; } = DateTime.UnixEpoch;
    /// <summary>
    /// Null means the window has no end; otherwise IsEffectiveAt treats this instant as the first
    /// one outside the window.
    /// </summary>
    public DateTime? EffectiveToUtc { get; init; }
    public CommissionAccumulationPeriod AccumulationPeriod { get; init; } =
        CommissionAccumulationPeriod.None;
    public string? AccumulationTimeZoneId { get; init; }
    public string? AccumulationGroupId { get; init; }
    public CommissionAccumulationScope AccumulationScope { get; init; } =
        CommissionAccumulationScope.ExecutionAccount;
    public CommissionSettlementMode SettlementMode { get; init; } =
        CommissionSettlementMode.Immediate;
    public CommissionRounding SettlementRounding { get; init; } =
        CommissionRounding.None;
    /// <summary>
    /// Must be zero under immediate settlement; under period-end settlement it must be positive
    /// exactly when a settlement rounding mode is chosen.
    /// </summary>
    public decimal SettlementRoundingIncrement { get; init; }
    public CommissionOrderAssessmentLifecycle OrderAssessmentLifecycle { get; init; } =
        CommissionOrderAssessmentLifecycle.Order;
    public IReadOnlyList<CommissionComponent> Components { get; init; } =
        Array.Empty<CommissionComponent>();

    /// <summary>Creates a common whole-unit quote fee while retaining strict validation.</summary>
    public static CommissionSchedule FixedPerFill(decimal amount)
    {
        // A zero amount returns None instead of a component with a zero rate and zero minimum,
        // which Validate would reject.
        if (amount < 0m) throw new ArgumentOutOfRangeException(nameof(amount));
        return amount == 0m ? None : new CommissionSchedule
        {
            Components = new[]
            {
                new CommissionComponent
                {
                    // With a Fixed basis, Rate carries the flat amount charged on every fill for
                    // either side.
                    AssessmentScope = CommissionAssessmentScope.Fill,
                    Basis = CommissionBasis.Fixed,
                    Side = CommissionSide.Both,
                    Rate = amount
                }
            }
        };
    }

    public void Validate(string sourceLabel)
    {
        // The fiat form applies by default, so the currency must be exactly three letters A-Z.
        Validate(sourceLabel, allowCryptoAssetCurrency: false);
    }

    /// <summary>
    /// Models retain their historical three-letter fiat character shape.
    /// Digital-asset cash balances opt into a bounded 2-12 character set.
    /// </summary>
    public void Validate(string sourceLabel, bool allowCryptoAssetCurrency)
    {
        if (Components is null)
            throw new InvalidOperationException(sourceLabel + " components are required.");
        // Example: "USD" passes in both modes; "usd" fails in both because only uppercase is
        // accepted; "USDT" and "BTC2" fail the fiat form on length or digit but pass the 2-12
        // asset form.
        var currencyInvalid = allowCryptoAssetCurrency
            ? Currency is not { Length: >= 2 and <= 12 } ||
              !Currency.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            : Currency is not { Length: 3 } ||
              !Currency.All(c => c is >= 'A' and <= 'Z');
        if (currencyInvalid)
            throw new InvalidOperationException(
                sourceLabel + " requires " +
                (allowCryptoAssetCurrency
                    ? "a 2-12 character uppercase asset identifier."
                    : "a three-letter uppercase currency."));
        if (string.IsNullOrWhiteSpace(Version) || Version.Length > 64)
            throw new InvalidOperationException(sourceLabel + " version must be 1-64 characters.");
        // Both ends must carry DateTimeKind.Utc, and an end equal to the start is rejected, so a
        // valid window is never empty.
        if (EffectiveFromUtc.Kind != DateTimeKind.Utc ||
            EffectiveToUtc is { Kind: not DateTimeKind.Utc } ||
            (EffectiveToUtc.HasValue && EffectiveToUtc.Value <= EffectiveFromUtc))
            throw new InvalidOperationException(sourceLabel + " effective window is invalid.");
        // Enum.IsDefined catches integers cast to these enums that match no declared member.
        if (!Enum.IsDefined(AccumulationPeriod) || !Enum.IsDefined(AccumulationScope) ||
            !Enum.IsDefined(SettlementMode) || !Enum.IsDefined(SettlementRounding) ||
            !Enum.IsDefined(OrderAssessmentLifecycle))
            throw new InvalidOperationException(sourceLabel + " settlement policy is invalid.");
        if (string.IsNullOrWhiteSpace(AccumulationTimeZoneId))
            throw new InvalidOperationException(sourceLabel + " accumulation time zone is required.");
        if (Components.Count > 64)
            throw new InvalidOperationException(
                sourceLabel + " supports at most 64 components.");
        // The period and the group id go together: a None period needs a blank group id, any other
        // period needs a non-blank one, and the id may have at most 128 characters.
        if (((AccumulationPeriod != CommissionAccumulationPeriod.None) ==
                string.IsNullOrWhiteSpace(AccumulationGroupId)) ||
            AccumulationGroupId is { Length: > 128 })
            throw new InvalidOperationException(sourceLabel + " accumulation group is invalid.");
        // Deferring settlement to the period end needs both a real period and at least one
        // component to accumulate.
        if (SettlementMode == CommissionSettlementMode.AccumulationPeriodEnd &&
            (AccumulationPeriod == CommissionAccumulationPeriod.None || Components.Count == 0))
            throw new InvalidOperationException(
                sourceLabel + " deferred settlement requires an accumulation period.");
        // Immediate settlement allows no settlement rounding at all; period-end settlement needs a
        // positive increment exactly when a rounding mode is set.
        if ((SettlementMode == CommissionSettlementMode.Immediate &&
                (SettlementRounding != CommissionRounding.None ||
                    SettlementRoundingIncrement != 0m)) ||
            (SettlementMode == CommissionSettlementMode.AccumulationPeriodEnd &&
                ((SettlementRounding == CommissionRounding.None &&
                        SettlementRoundingIncrement != 0m) ||
                    (SettlementRounding != CommissionRounding.None &&
                        SettlementRoundingIncrement <= 0m))))
            throw new InvalidOperationException(sourceLabel + " rounding increment is invalid.");
        if (SettlementRoundingIncrement < 0m)
            throw new InvalidOperationException(
                sourceLabel + " settlement rounding increment cannot be negative.");
        // Counts tiers across all components. Comparing against 256 minus the running total caps
        // the whole schedule at 256 tiers. Example: components with 200 and 57 tiers throw on the
        // second, because 57 > 56.
        var tierCount = 0;
        for (var i = 0; i < Components.Count; i++)
        {
            var component = Components[i] ??
                throw new InvalidOperationException(sourceLabel + " has an empty component at index " + i + ".");
            if (component.Tiers is null)
                throw new InvalidOperationException(
                    sourceLabel + " has no tier list at index " + i + ".");
            if (component.Tiers.Count > 256 - tierCount)
                throw new InvalidOperationException(
                    sourceLabel + " supports at most 256 tiers.");
            tierCount += component.Tiers.Count;
            if (!Enum.IsDefined(component.AssessmentScope) ||
                !Enum.IsDefined(component.Basis) || !Enum.IsDefined(component.Side) ||
                !Enum.IsDefined(component.Rounding))
                throw new InvalidOperationException(sourceLabel + " has an unknown basis or side at index " + i + ".");
            // Under deferred settlement, rounding may happen only at the settlement level, not per
            // component.
            if (SettlementMode == CommissionSettlementMode.AccumulationPeriodEnd &&
                component.Rounding != CommissionRounding.None)
                throw new InvalidOperationException(
                    sourceLabel + " cannot round a component under deferred settlement at index " + i + ".");
            if (component.Rate < 0m || component.Minimum < 0m ||
                component.Maximum < 0m || component.MaximumPercentNotional < 0m ||
                component.RoundingIncrement < 0m)
                throw new InvalidOperationException(sourceLabel + " has invalid bounds at index " + i + ".");
            // A component's rounding mode and increment must agree: no increment without a mode,
            // and a positive increment with one.
            if ((component.Rounding == CommissionRounding.None &&
                    component.RoundingIncrement != 0m) ||
                (component.Rounding != CommissionRounding.None &&
                    component.RoundingIncrement <= 0m))
                throw new InvalidOperationException(sourceLabel + " has an invalid rounding policy at index " + i + ".");
            // A flat component must charge something through its rate or its minimum; otherwise it
            // is rejected.
            if (component.Tiers.Count == 0)
            {
                if (component.Rate == 0m && component.Minimum == 0m)
                    throw new InvalidOperationException(
                        sourceLabel + " has a zero rate at index " + i + ".");
                continue;
            }
            // Tiers are priced on accumulated basis, so they need a period. The component's own
            // rate must be zero because each tier carries its own rate.
            if (AccumulationPeriod == CommissionAccumulationPeriod.None)
                throw new InvalidOperationException(
                    sourceLabel + " tiered components require an accumulation period.");
            if (component.Basis == CommissionBasis.Fixed ||
                component.Rate != 0m)
                throw new InvalidOperationException(sourceLabel + " has invalid tiers at index " + i + ".");
            // Because the starting value is zero, the first bounded ceiling must be positive.
            var previousCeiling = 0m;
            for (var t = 0; t < component.Tiers.Count; t++)
            {
                var tier = component.Tiers[t] ??
                    throw new InvalidOperationException(
                        sourceLabel + " has an empty tier at component " + i + ", tier " + t + ".");
                // A zero ceiling marks the unbounded tier and is allowed only last. Example:
                // ceilings 1000, 5000, 0 pass; 1000, 1000, 0 fails on the second tier; 0, 1000
                // fails on the first.
                var zeroCeiling = tier.UpToBasis == 0m;
                if (tier.Rate < 0m || tier.UpToBasis < 0m ||
                    (zeroCeiling && t != component.Tiers.Count - 1) ||
                    (!zeroCeiling && tier.UpToBasis <= previousCeiling))
                    throw new InvalidOperationException(sourceLabel + " has invalid tier boundaries at component " + i + ", tier " + t + ".");
                if (!zeroCeiling)
                    previousCeiling = tier.UpToBasis;
            }
            // Rejects lists whose ceilings are all bounded, such as 1000, 5000, leaving no rate
            // for basis above the last ceiling.
            if (component.Tiers[component.Tiers.Count - 1].UpToBasis != 0m)
                throw new InvalidOperationException(
                    sourceLabel + " component " + i + " must end with an unbounded tier.");
            // With zero-rate tiers and no minimum, the component could never charge anything.
            if (component.Minimum == 0m &&
                component.Tiers.All(entry => entry.Rate == 0m))
                throw new InvalidOperationException(
                    sourceLabel + " has only zero-rate tiers at index " + i + ".");
        }
    }

    public bool IsEffectiveAt(DateTime timestampUtc)
    {
        // Timestamps with Local or Unspecified kind are reported as not effective instead of being
        // converted.
        if (timestampUtc.Kind != DateTimeKind.Utc) return false;
        if (timestampUtc < EffectiveFromUtc) return false;
        // The end is exclusive: a timestamp equal to EffectiveToUtc is outside the window.
        return EffectiveToUtc.HasValue == false || timestampUtc < EffectiveToUtc.Value;
    }
}
