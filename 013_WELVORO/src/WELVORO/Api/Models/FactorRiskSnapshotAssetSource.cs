namespace WELVORO.Api.Models;

/// <summary>Where an asset of a stored factor-risk snapshot took its history from.</summary>
public sealed record FactorRiskSnapshotAssetSource;
