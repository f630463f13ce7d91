/*
 * Evaluates a named factor-shock scenario against the model's factors, assets and loadings. Shocks
 * are validated, expanded into a vector in factor order and turned into per-asset returns via each
 * asset's loading row. The shocked factor positions and the factor covariance then go to
 * Condition, whose vector yields a second, propagated set of factor shocks and asset returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Core.Risk
{
    /// <summary>
    /// Deterministic unconstrained/constrained factor-model scenario evaluator.
    /// </summary>
    public sealed partial class FactorRiskEngine : IFactorRiskEngine
    {
        private sealed partial class ScenarioModel
        {
            internal FactorRiskScenarioResult Evaluate(FactorRiskScenario scenario)
            {
                FactorRiskEngine.Require(
                    scenario is not null && !string.IsNullOrWhiteSpace(scenario.Name) && scenario.FactorShocks is not null,
                    WELVORO.Core.Resources.StringTable.afc(),
                    WELVORO.Core.Resources.StringTable.aHS());

                // Every key must be a known factor with a finite shock of magnitude at most 100,
                // so 150 or NaN fails Require, and no unknown id can be dropped silently by the
                // lookup below.
                foreach (var (factorId, shock) in scenario.FactorShocks)
                {
                    FactorRiskEngine.Require(
                        _factorIds.Contains(factorId) && double.IsFinite(shock) && Math.Abs(shock) <= 100d,
                        WELVORO.Core.Resources.StringTable.afc(),
                        $"{WELVORO.Core.Resources.StringTable.aHs()}{scenario.Name}{WELVORO.Core.Resources.StringTable.aHT()}{factorId}{WELVORO.Core.Resources.StringTable.bH()}");
                }

                // Factors absent from the scenario get a zero shock, and the array follows the
                // order of _factors, so index i always matches _factors[i].
                var factorShocks = _factors.Select(factor => scenario.FactorShocks.GetValueOrDefault(factor.Id)).ToArray();

                // _loadings is read by the asset's position, so its order must match _assets.
                var assetReturns = _assets
                    .Select((asset, index) => (asset.Id, Value: FactorRiskEngine.Dot(_loadings[index], factorShocks)))
                    .ToDictionary(x => x.Id, x => x.Value);

                // Records which factors the scenario names, so a factor explicitly shocked by 0
                // stays distinct from an absent one, which the shock vector alone cannot show.
                var shockedIndices = Enumerable.Range(0, _factors.Length)
                    .Where(index => scenario.FactorShocks.ContainsKey(_factors[index].Id))
                    .ToArray();

                // The result is read by factor index, in the same order as _factors.
                var propagatedShocks = FactorRiskEngine.Condition(factorShocks, shockedIndices, _factorCovariance);

                // AssetReturns use only the given shocks, while PropagatedAssetReturns apply the
                // same loadings to the propagated vector.
                return new FactorRiskScenarioResult(scenario.Name, 0d, 0d, assetReturns)
                {
                    PropagatedFactorShocks = _factors
                        .Select((factor, index) => (factor.Id, Value: propagatedShocks[index]))
                        .ToDictionary(x => x.Id, x => x.Value),
                    PropagatedAssetReturns = _assets
                        .Select((asset, index) => (asset.Id, Value: FactorRiskEngine.Dot(_loadings[index], propagatedShocks)))
                        .ToDictionary(x => x.Id, x => x.Value)
                };
            }
        }
    }
}
