namespace WELVORO.Core.Risk;

/// <summary>Limits of the asset-return estimates.</summary>
internal static class AssetReturnNetwork
{
    /// <summary>
    /// The smallest daily return variance taken as positive, the floor the factor regression
    /// applies to an asset's weighted variance.
    /// </summary>
    internal const double MinimumPositiveAssetVariance = 1e-24;
}
