/*
 * Immutable records carry one asset's inputs for factor risk: identity, group, weight, return
 * observations, and optional provenance and sector classification. Init-only properties with
 * defaults mean an object initializer only needs to set the values it knows.
 */
namespace WELVORO.Core.Risk;

public sealed record FactorRiskAsset
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// An asset with no group set falls into "other".
    /// </summary>
    public string Group { get; init; } = "other";

    public double Weight { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an unset Returns can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<FactorRiskObservation> Returns { get; init; } = Array.Empty<FactorRiskObservation>();

    public FactorRiskProvenance? Provenance { get; init; }

    public FactorRiskSectorClassification? Sector { get; init; }
}

public sealed record FactorRiskSectorClassification
{
    public string Symbol { get; init; } = string.Empty;

    /// <summary>
    /// Status and SectorId both default to "unsupported", so an unset classification reads as
    /// unsupported rather than blank.
    /// </summary>
    public string Status { get; init; } = "unsupported";

    public string SectorId { get; init; } = "unsupported";

    public string? SectorName { get; init; }

    public string Provider { get; init; } = string.Empty;

    public string Taxonomy { get; init; } = string.Empty;

    public string MappingVersion { get; init; } = string.Empty;

    public string? SicCode { get; init; }

    public string? SicDescription { get; init; }

    public DateOnly? RequestedAsOf { get; init; }

    public DateTimeOffset? RetrievedAtUtc { get; init; }

    public string? SourceHash { get; init; }

    public string? IssuerId { get; init; }

    public string? SourceUrl { get; init; }

    public string? MetadataBasis { get; init; }

    public string? Reason { get; init; }
}
