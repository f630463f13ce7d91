namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    /// <summary>The fitted model a scenario is evaluated on.</summary>
    private sealed partial class ScenarioModel(FactorRiskFactor[] factors, FactorRiskAsset[] assets, double[][] loadings, double[][] factorCovariance)
    {
        /// <summary>Ids of the model's factors, which a scenario's shocks must name.</summary>
        private readonly HashSet<string> _factorIds = factors.Select(factor => factor.Id).ToHashSet(StringComparer.Ordinal);
        private readonly FactorRiskFactor[] _factors = factors;
        private readonly FactorRiskAsset[] _assets = assets;
        /// <summary>Each asset's factor loadings, in the order of <see cref="_factors"/>.</summary>
        private readonly double[][] _loadings = loadings;
        private readonly double[][] _factorCovariance = factorCovariance;
    }
}
