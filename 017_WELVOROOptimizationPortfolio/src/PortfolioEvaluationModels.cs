/*
 * Holds what goes into and comes out of a portfolio candidate evaluation, plus a record of
 * factor-risk limits that checks itself. The input carries a candidate id, strategy weights and
 * per-strategy parameters. The result gathers feasibility, objective and penalty terms, metrics,
 * violations and series. Validate on the constraints record throws
 * PortfolioRequestValidationException on the first bad value, and also when the record constrains
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using PortfolioMetadata = WELVORO.Core.Artifacts.PortfolioArtifactMetadata;

namespace WELVORO.Optimization.Portfolio;

public sealed class PortfolioEvaluationInput
{
    public required string CandidateId { get; init; }

    public required Dictionary<string, double> StrategyWeights { get; init; }

    public required Dictionary<string, Dictionary<string, object?>> StrategyParameters { get; init; }

    /// <summary>
    /// Not required, so an omitted seed is 0.
    /// </summary>
    public int DeterministicSeed { get; init; }
}

public sealed class PortfolioEvaluationResult
{
    public bool Feasible { get; init; }

    public string? InfeasibleReason { get; init; }

    public required Dictionary<string, double> ObjectiveComponents { get; init; }

    public required Dictionary<string, double> PenaltyComponents { get; init; }

    public required PortfolioMetricsSummary Metrics { get; init; }

    public required List<RiskViolation> ConstraintViolations { get; init; }

    /// <summary>
    /// Serialized under the JSON name "rollingStability", so renaming the property leaves the wire
    /// format unchanged.
    /// </summary>
    [JsonPropertyName("rollingStability")]
    public required RobustnessSummary Robustness { get; init; }

    public required PortfolioEquitySeries PortfolioEquity { get; init; }

    public PortfolioExposureSeries? PortfolioExposure { get; init; }

    public required Dictionary<string, StrategyMetricsSummary> PerStrategyMetrics { get; init; }
}

/// <summary>
/// Deserialization fails on any JSON property that matches no member, instead of ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PortfolioFactorRiskConstraints
{
    public string SnapshotId { get; init; } = PortfolioMetadata.FactorRisk.SnapshotId;

    public double? MaxAnnualizedVolatilityPct { get; init; }

    /// <summary>
    /// Ordinal comparison makes keys that differ only in case separate entries.
    /// </summary>
    public Dictionary<string, double> MaxAbsoluteFactorExposures { get; init; } = new(StringComparer.Ordinal);

    public Dictionary<string, double> MaxFactorRiskContributionPct { get; init; } = new(StringComparer.Ordinal);

    public Dictionary<string, double> MaxGroupRiskContributionPct { get; init; } = new(StringComparer.Ordinal);

    public double AnnualizedVolatilityPenaltyWeight { get; init; }

    public void Validate()
    {
        // The id must be exactly 64 lowercase hex characters; null, length 63, or an uppercase 'A'
        // all throw.
        if (SnapshotId is null or { Length: not 64 } ||
            !SnapshotId.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')))
        {
            throw new PortfolioRequestValidationException(PortfolioMetadata.FactorRisk.InvalidSnapshotIdError);
        }
        // Checked only when set. The !(x > 0) form also rejects NaN, so 0 fails, 10000 passes and
        // 10000.5 fails.
        if (MaxAnnualizedVolatilityPct is double maxVolatility &&
            (!double.IsFinite(maxVolatility) || !(maxVolatility > 0d) || maxVolatility > 10000d))
        {
            throw new PortfolioRequestValidationException(PortfolioMetadata.FactorRisk.InvalidVolatilityLimitError);
        }
        // A weight of 0 is allowed, while negative, NaN or infinite weights throw.
        if (!double.IsFinite(AnnualizedVolatilityPenaltyWeight) || AnnualizedVolatilityPenaltyWeight < 0d)
        {
            throw new PortfolioRequestValidationException(PortfolioMetadata.FactorRisk.InvalidVolatilityPenaltyWeightError);
        }
        // Exposure limits are not percentages, so they get no 10000 cap; the two contribution maps
        // do.
        Validate(MaxAbsoluteFactorExposures, PortfolioMetadata.FactorRisk.InvalidFactorExposureLimitError, false);
        Validate(
            MaxFactorRiskContributionPct,
            PortfolioMetadata.FactorRisk.InvalidFactorRiskContributionLimitError,
            true);
        Validate(
            MaxGroupRiskContributionPct,
            PortfolioMetadata.FactorRisk.InvalidGroupRiskContributionLimitError,
            true);
        // The record must constrain something: no volatility cap, three empty maps and a zero
        // penalty weight together throw.
        if (!MaxAnnualizedVolatilityPct.HasValue &&
            MaxAbsoluteFactorExposures.Count == 0 &&
            MaxFactorRiskContributionPct.Count == 0 &&
            MaxGroupRiskContributionPct.Count == 0 &&
            AnnualizedVolatilityPenaltyWeight == 0d)
        {
            throw new PortfolioRequestValidationException(PortfolioMetadata.FactorRisk.NoConstraintsError);
        }
    }

    /// <summary>
    /// Checks one limit map; name is the error text passed in and is spliced into the thrown
    /// message.
    /// </summary>
    private static void Validate(
        Dictionary<string, double> values,
        string name,
        bool percentage)
    {
        // A null map is reported with the same too-many-entries message as an oversized one.
        if (values is null)
        {
            throw new PortfolioRequestValidationException(
                string.Concat(PortfolioMetadata.FactorRisk.DictionaryName, name, PortfolioMetadata.FactorRisk.TooManyEntriesError));
        }
        // Up to 100 entries pass; 101 throws.
        if (values.Count > 100)
        {
            throw new PortfolioRequestValidationException(
                string.Concat(PortfolioMetadata.FactorRisk.DictionaryName, name, PortfolioMetadata.FactorRisk.TooManyEntriesError));
        }
        foreach ((string key, double value) in values)
        {
            // A key must be non-blank with no leading or trailing whitespace, so " beta" fails. A
            // value must be finite and non-negative, and at most 10000 for percentages. The first
            // failing entry throws with its key in the message.
            if (string.IsNullOrWhiteSpace(key) || key != key.Trim() ||
                !double.IsFinite(value) || value < 0d || (percentage && value > 10000d))
            {
                throw new PortfolioRequestValidationException(
                    $"{PortfolioMetadata.FactorRisk.LimitPrefix}{name}{PortfolioMetadata.FactorRisk.LimitKeySeparator}{key}{PortfolioMetadata.FactorRisk.InvalidLimitError}");
            }
        }
    }
}
