using WELVORO.Core.Futures;

namespace WELVORO.Data.Futures;

/// <summary>
/// Result of a pure continuous build — keyed by symbol and source provider.
/// Contains the full bar list plus all roll metadata.
/// </summary>
public sealed record FuturesContinuousBuildResult
{
    /// <summary>Continuous symbol, e.g. "FUTCL_Continuous_Panama".</summary>
    public required string Symbol { get; init; }

    /// <summary>Source provider id, e.g. "futures-curated".</summary>
    public required string ProviderId { get; init; }

    /// <summary>Root symbol, e.g. "CL".</summary>
    public required string Root { get; init; }

    /// <summary>Exchange code.</summary>
    public string? Exchange { get; init; }

    /// <summary>Applied adjustment method.</summary>
    public required ContinuousContractAdjustment Adjustment { get; init; }

    /// <summary>Requested roll mode.</summary>
    public required FuturesRollMode RollMode { get; init; }

    /// <summary>Actually-used roll mode after Auto resolution.</summary>
    public required FuturesRollMode RollModeUsed { get; init; }

    /// <summary>Days before expiry threshold for FixedCalendarDays / Auto rules.</summary>
    public int DaysBeforeExpiry { get; init; }

    /// <summary>
    /// Human-readable description of which rule was applied for rolls,
    /// e.g. "StandardCalendar (B) @ 5 days" or "OpenInterestCrossOver (C2)".
    /// </summary>
    public string? RollRule { get; init; }

    /// <summary>Serialised per-contract roll overrides (if any), e.g. "2024M=2024-06-14".</summary>
    public string? RollOverrides { get; init; }

    /// <summary>Serialised frozen ratio offsets (for metadata), e.g. "difference:2024-01-19=0.42".</summary>
    public string? FrozenOffsets { get; init; }

    /// <summary>UTC timestamp of the build.</summary>
    public required DateTime BuiltAtUtc { get; init; }

    /// <summary>Detected roll events used to construct the continuous series.</summary>
    public required IReadOnlyList<FuturesRollEvent> Rolls { get; init; }

    /// <summary>Source contracts, in chronological order.</summary>
    public required IReadOnlyList<FuturesContinuousSourceContract> SourceContracts { get; init; }

    /// <summary>Bar count per source contract symbol, for diagnostics.</summary>
    public required IReadOnlyDictionary<string, int> BarCounts { get; init; }

    /// <summary>Warnings produced during build (non-fatal).</summary>
    public required IReadOnlyList<string> Warnings { get; init; }
}
