/*
 * Calculate produces a factor risk result and can be cancelled; Reweight derives a result from an
 * earlier one and a set of weights.
 */
namespace WELVORO.Core.Risk;

public interface IFactorRiskEngine
{
    FactorRiskResult Calculate(FactorRiskInput input, CancellationToken cancellationToken = default);
    FactorRiskResult Reweight(FactorRiskResult snapshot, IReadOnlyDictionary<string, double> weights);
}
