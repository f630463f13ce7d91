/*
 * Turns each stress scenario into portfolio returns under the factor model. The scenario's factor
 * shocks are summed into one factor return, which can be rescaled by the first factor's
 * volatility. Each asset then gets a direct return, from its own scenario value or from its
 * residual and loadings, plus a stressed return. The weighted sums of both form the result. Any
 * missing input marks only that scenario unavailable rather than failing the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Localization;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    private static FactorRiskScenarioResult[] EvaluateScenarios(
        IReadOnlyList<FactorRiskScenario> scenarios,
        FactorRiskAsset[] assets,
        FactorRiskFactor[] factors,
        double[][] loadings,
        double[][] factorCovariance)
    {
        // Matching is ordinal, so scenario keys must match factor names exactly, case included.
        var factorNames = factors.Select(static item => item.Name).ToHashSet(StringComparer.Ordinal);
        return scenarios.Select(scenario =>
        {
            double factorReturn = 0.0;
            foreach (var item in scenario.FactorReturns ?? new Dictionary<string, double>())
            {
                if (!factorNames.Contains(item.Key))
                {
                    // Returning here ends only this scenario's lambda; later scenarios are still
                    // evaluated.
                    return new FactorRiskScenarioResult(scenario.Name)
                        { Available = false, UnavailableReason = RiskText.Tx.bea() + item.Key + RiskText.Tx.beb() };
                }

                // All shocks add into one scalar: factor shocks of 0.02 and -0.01 give 0.01.
                factorReturn += item.Value;
            }

            // Standardized shocks are in units of the first factor's standard deviation, so that
            // variance must be positive and finite.
            if (scenario.Standardized && !(factorCovariance[0][0] > 0.0 &&
                                           double.IsFinite(factorCovariance[0][0])))
            {
                return new FactorRiskScenarioResult(scenario.Name)
                {
                    Available = false,
                    DirectReturn = factorReturn,
                    UnavailableReason = RiskText.Tx.bec()
                };
            }

            if (scenario.Standardized)
            {
                // For example, a shock of 2 with variance 0.0004 becomes 2 × 0.02 = 0.04.
                factorReturn *= Math.Sqrt(factorCovariance[0][0]);
            }

            var directReturns = new double[assets.Length];
            var stressedReturns = new double[assets.Length];
            for (int index = 0; index < assets.Length; index++)
            {
                // An asset's own return for this scenario name takes priority over its loadings.
                // The stressed return then adds only the first-factor loading times the summed
                // shock.
                if (assets[index].ScenarioReturns is not null &&
                    assets[index].ScenarioReturns!.TryGetValue(scenario.Name, out double asset))
                {
                    asset += assets[index].ScenarioFactorResidual;
                    if (scenario.Standardized)
                    {
                        // Negative residual variance is floored at zero, which gives a zero direct
                        // return.
                        asset *= Math.Sqrt(Math.Max(0.0, assets[index].ResidualVariance));
                    }

                    directReturns[index] = asset;
                    stressedReturns[index] = directReturns[index] + factorReturn * loadings[index][0];
                    continue;
                }

                // With neither its own scenario value nor loadings, the asset can't be valued.
                if (assets[index].FactorLoadings is null)
                {
                    return new FactorRiskScenarioResult(scenario.Name)
                    {
                        Available = false, DirectReturn = factorReturn,
                        UnavailableReason = RiskText.Tx.bed()
                    };
                }

                if (scenario.Standardized)
                {
                    directReturns[index] = assets[index].ScenarioFactorResidual *
                                           Math.Sqrt(Math.Max(0.0, assets[index].ResidualVariance));
                    stressedReturns[index] = directReturns[index] + factorReturn * loadings[index][0];
                    continue;
                }

                // On the non-standardized path every model factor needs a shock in the scenario.
                // The direct return already holds the factor part, so stressed equals direct.
                directReturns[index] = assets[index].ScenarioFactorResidual;
                for (int factor = 0; factor < factors.Length; factor++)
                {
                    if (scenario.FactorReturns is null ||
                        !scenario.FactorReturns.TryGetValue(factors[factor].Name, out double value))
                    {
                        return new FactorRiskScenarioResult(scenario.Name)
                        {
                            Available = false, DirectReturn = factorReturn,
                            UnavailableReason = RiskText.Tx.bee() + factors[factor].Name + RiskText.Tx.bef()
                        };
                    }

                    directReturns[index] += value * loadings[index][factor];
                }

                stressedReturns[index] = directReturns[index];
            }

            // DirectReturn holds the summed factor shock. StressedReturn and ResidualReturn are
            // the weighted sums of the stressed and direct asset returns.
            return new FactorRiskScenarioResult(scenario.Name)
            {
                DirectReturn = factorReturn, StressedReturn = Dot(assets.Select(static x => x.Weight).ToArray(), stressedReturns),
                ResidualReturn = Dot(assets.Select(static x => x.Weight).ToArray(), directReturns)
            };
        }).ToArray();
    }
}
