namespace WELVORO.Core.Risk;

/// <summary>
/// One explanatory factor of the model with its return history; it is shaped like
/// <see cref="FactorRiskAsset"/> without a weight.
/// </summary>
public sealed record FactorRiskFactor
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Group { get; init; } = "other";

    public IReadOnlyList<FactorRiskObservation> Returns { get; init; } = Array.Empty<FactorRiskObservation>();

    public FactorRiskProvenance? Provenance { get; init; }
}
