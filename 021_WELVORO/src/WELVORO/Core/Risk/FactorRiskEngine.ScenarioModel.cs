namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    /// <summary>The fitted model a scenario is evaluated on.</summary>
    private sealed partial class o(FactorRiskFactor[] factors, FactorRiskAsset[] assets, double[][] loadings, double[][] factorCovariance)
    {
        /// <summary>Ids of the model's factors, which a scenario's shocks must name.</summary>
        private readonly HashSet<string> bid = factors.Select(factor => factor.Id).ToHashSet(StringComparer.Ordinal);
        private readonly FactorRiskFactor[] bie = factors;
        private readonly FactorRiskAsset[] bif = assets;
        /// <summary>Each asset's factor loadings, in the order of <see cref="bie"/>.</summary>
        private readonly double[][] big = loadings;
        private readonly double[][] a = factorCovariance;
    }
}
