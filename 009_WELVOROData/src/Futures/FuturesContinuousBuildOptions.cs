/*
 * Holds the settings for a request to build a continuous futures series from one provider's data,
 * as an immutable record set through object initializers. Only the provider id and root must be
 * given; unset values default to difference adjustment, a days-before-contract-month roll mode, 8
 * days and minute and daily resolutions.
 */
using WELVORO.Core.Futures;

namespace WELVORO.Data.Futures;

/// <summary>Build request for a continuous futures series from a provider.</summary>
public sealed record FuturesContinuousBuildOptions
{
    /// <summary>
    /// Being required, omitting it fails at compile time.
    /// </summary>
    public required string ProviderId { get; init; }

    public required string Root { get; init; }

    public string? Exchange { get; init; }

    public ContinuousContractAdjustment Adjustment { get; init; } = ContinuousContractAdjustment.Difference;

    public FuturesRollMode RollMode { get; init; } = FuturesRollMode.DaysBeforeContractMonth;

    public int DaysBeforeExpiry { get; init; } = 8;

    public bool UseProductRollRule { get; init; } = true;

    public int? RollDaysOverride { get; init; }

    public DateTime? RollsDueAtUtc { get; init; }

    /// <remarks>
    /// Defaults to minute and daily outputs.
    /// </remarks>
    public IReadOnlyList<FuturesContinuousResolution> Resolutions { get; init; } =
        [FuturesContinuousResolution.Minute, FuturesContinuousResolution.Daily];

    public bool RecomputeFrozenOffsets { get; init; }
}
