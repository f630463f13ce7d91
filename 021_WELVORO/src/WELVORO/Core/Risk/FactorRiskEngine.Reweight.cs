/*
 * Recomputes a factor risk result for a new set of asset weights using the covariance matrices
 * already stored in a snapshot, without estimating anything again. The public Reweight checks the
 * weight map against the snapshot's assets and lays the weights out in asset order. When the
 * weights change, it gives the snapshot a new hash-based id and marks validation and tail results
 * unavailable. It then calls the private Reweight, which rebuilds the variance split,
 * volatilities, VaR and shortfall, contributions and scenario P&L. Diagnostics that depend on the
 * weights are removed and rebuilt by the two AddDiagnostic overloads.
 */
using System.Security.Cryptography;
using System.Text;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{
    /// <summary>
    /// A null value adds the "unavailable" message, and a positive value adds a message with the
    /// day count and a singular or plural suffix. Zero or a negative value adds nothing. Reweight
    /// passes the omitted-dates count here, which it sets to null when the old count cannot carry
    /// over.
    /// </summary>
    private static void AddDiagnostic(List<string> diagnostics, int? lagDays)
    {
        if (!lagDays.HasValue)
        {
            diagnostics.Add(FactorRiskStrings.factor_risk_nonsynchronous_calendar_unavailable);
            return;
        }
        if (lagDays > 0) diagnostics.Add($"{FactorRiskStrings.factor_risk_nonsynchronous_calendar_prefix}{lagDays.Value}{FactorRiskStrings.factor_risk_nonsynchronous_calendar_day}{(lagDays == 1 ? FactorRiskStrings.factor_risk_nonsynchronous_calendar_suffix_singular : FactorRiskStrings.factor_risk_nonsynchronous_calendar_suffix_plural)}{FactorRiskStrings.factor_risk_nonsynchronous_calendar_end}");
    }

    /// <summary>
    /// A null SerialCorrelation compares false, so no message is added. For example, a correlation
    /// of 0.1 with a 10-day horizon reports HorizonScale next to sqrt(10)=3.1623.
    /// </summary>
    private static void AddDiagnostic(List<string> diagnostics, FactorRiskResult result)
    {
        const double concernThreshold = 0.05;
        if (result.SerialCorrelation > concernThreshold && result.Settings.HorizonDays > 1)
            diagnostics.Add($"{FactorRiskStrings.factor_risk_serial_correlation_prefix}{result.SerialCorrelation:F4}{FactorRiskStrings.factor_risk_stress_var_sqrt_scale}{result.HorizonScale:F4}; assumption sqrt(h)={Math.Sqrt(result.Settings.HorizonDays):F4}{FactorRiskStrings.factor_risk_serial_correlation_suffix}");
    }

    public FactorRiskResult Reweight(FactorRiskResult snapshot, IReadOnlyDictionary<string, double> weights)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(weights);
        // Each snapshot asset id needs exactly one weight: equal counts plus every id present
        // means a renamed or extra key fails.
        Require(weights.Count == snapshot.Assets.Count && snapshot.Assets.All(asset => weights.ContainsKey(asset.Id)), FactorRiskStrings.factor_risk_weight_mapping_changed, FactorRiskStrings.factor_risk_weight_identifier_changed);
        // Index i here matches row i of the stored covariance matrices and of snapshot.Assets,
        // which the private Reweight relies on.
        var assetWeights = snapshot.Assets.Select(asset => weights.TryGetValue(asset.Id, out var weight) ? weight : double.NaN).ToArray();
        for (var i = 0; i < assetWeights.Length; i++) RequireBounded(assetWeights[i]);
        // An all-zero portfolio is rejected, since it would give zero variance and no meaningful
        // shares.
        Require(assetWeights.Any(weight => weight != 0), FactorRiskStrings.factor_risk_weight_missing, FactorRiskStrings.factor_risk_weight_all_zero);
        // Unchanged weights, compared element by element in asset order, skip the new id and keep
        // validation, tail and diagnostics as they are.
        if (snapshot.Assets.Select(asset => asset.Weight).SequenceEqual(assetWeights)) return Reweight(snapshot, assetWeights);
        // This checks whether the same assets are held: the nonzero pattern, ignoring sizes.
        var sameInvestedAssets = snapshot.Assets.Select(asset => asset.Weight != 0).SequenceEqual(assetWeights.Select(weight => weight != 0));
        var omittedDates = snapshot.OmittedInvestedDates;
        // When different assets are held and the snapshot had excluded or omitted dates, the old
        // count no longer applies and becomes null. If no dates were dropped, zero still holds for
        // any holdings.
        if (!sameInvestedAssets && !(snapshot.ExcludedDates == 0 && omittedDates == 0)) omittedDates = null;
        // Weights use round-trip "R" formatting under the invariant culture, so the same prior id
        // and weights always hash to the same new id.
        var components = snapshot.SnapshotId + FactorRiskStrings.factor_risk_components_newline + string.Join(FactorRiskStrings.factor_risk_components_newline, assetWeights.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        // The new id is the prefix plus the lowercase hex SHA-256 of the components. Validation
        // and tail results are replaced because they were computed for the old weights.
        var result = Reweight(snapshot with { SnapshotId = FactorRiskStrings.factor_risk_reweighted_snapshot_sep + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(components))).ToLowerInvariant(), OmittedInvestedDates = omittedDates, Validation = new FactorRiskValidationResult { UnavailableReason = FactorRiskStrings.factor_risk_weight_only_snapshot }, Tail = new FactorRiskTailResult { HorizonDays = snapshot.Settings.HorizonDays, UnavailableReason = FactorRiskStrings.factor_risk_tail_new_inputs } }, assetWeights);
        // This drops calendar-omission and exposure notes, messages carrying both sqrt-scaling
        // markers, and the serial-correlation and nonsynchronous-calendar messages. The two calls
        // below rebuild the last two for the new weights.
        var diagnostics = snapshot.Diagnostics.Where(message => !message.StartsWith(FactorRiskStrings.factor_risk_calendar_omitted, StringComparison.Ordinal) && !message.StartsWith(FactorRiskStrings.factor_risk_calendar_exposures, StringComparison.Ordinal) && !(message.Contains(FactorRiskStrings.factor_risk_returns_sqrt_scaled, StringComparison.Ordinal) && message.Contains(FactorRiskStrings.factor_risk_residual_sqrt_scaled, StringComparison.Ordinal)) && !message.Contains(FactorRiskStrings.factor_risk_stress_var_sqrt_scale, StringComparison.Ordinal) && !message.StartsWith(FactorRiskStrings.factor_risk_nonsynchronous_calendar_prefix, StringComparison.Ordinal)).ToList();
        AddDiagnostic(diagnostics, omittedDates);
        AddDiagnostic(diagnostics, result);
        // The with-copy would otherwise keep the snapshot's old diagnostics.
        return result with { Diagnostics = diagnostics };
    }

    /// <summary>
    /// Portfolio factor exposure is b[k]=Σi w[i]·B[i][k], factor variance is b'Fb and residual
    /// variance is w'Rw. Every asset's Exposures must hold every factor id, or the indexer throws.
    /// </summary>
    private static FactorRiskResult Reweight(FactorRiskResult s, double[] w)
    {
        var factors = s.Factors;
        var factorExposures = Enumerable.Range(0, factors.Count).Select(k => s.Assets.Select((asset, i) => w[i] * asset.Exposures[factors[k].Id]).Sum()).ToArray();
        var factorCovarianceExposures = MatrixVector(s.FactorCovariance, factorExposures);
        var residualCovarianceWeights = MatrixVector(s.ResidualCovariance, w);
        var factorVariance = Finite(Dot(factorExposures, factorCovarianceExposures), FactorRiskStrings.factor_risk_factor_variance);
        var residualVariance = Finite(Dot(w, residualCovarianceWeights), FactorRiskStrings.factor_risk_residual_variance);
        // Adding the two parts treats factor and residual returns as uncorrelated.
        var totalVariance = factorVariance + residualVariance;
        var dailyVolatility = Math.Sqrt(totalVariance);
        var annualizationScale = Math.Sqrt(s.Settings.AnnualizationDays);
        // Asset contributions are w[i]·(Σw)[i], which sum to w'Σw. The final check requires that
        // sum to match totalVariance, so AssetCovariance must agree with the factor and residual
        // parts.
        var assetCovarianceWeights = MatrixVector(s.AssetCovariance, w);
        // An asset's factor part: w[i]·Σk B[i][k]·(F·b)[k]; over all assets it sums to b'Fb.
        var factorContributions = s.Assets.Select((asset, i) => w[i] * factors.Select((f, k) => asset.Exposures[f.Id] * factorCovarianceExposures[k]).Sum()).ToArray();
        // A variance contribution with its Euler volatility share (variance / σ) and fraction of the total.
        FactorRiskContribution CreateContribution(string id, string name, string group, double variance) =>
            new(id, name, group, variance, dailyVolatility > 0 ? variance / dailyVolatility : 0, dailyVolatility > 0 ? variance / dailyVolatility * annualizationScale : 0, totalVariance > 0 ? variance / totalVariance : null);
        var assets = s.Assets.Select((asset, i) =>
        {
            // This is the Euler decomposition: these per-asset terms add up to the portfolio
            // variance.
            var totalContribution = w[i] * assetCovarianceWeights[i];
            return asset with { Weight = w[i], Contribution = CreateContribution(asset.Id, asset.Name, asset.Group, totalContribution) };
        }).ToArray();
        // The ratio w'Lw / w'Σw is clamped to [0, 0.5]. It is null when the lagged matrix is
        // missing or the wrong size, or the variance is zero. For example, 0.2e-4 / 1e-4 gives
        // 0.2, and null is treated as 0 for the horizon scale.
        double? serialCorrelation = s.LaggedAssetCovariance?.Length == w.Length && totalVariance > 0 ? Math.Clamp(Dot(w, MatrixVector(s.LaggedAssetCovariance, w)) / totalVariance, 0, .5) : null;
        var horizonScale = LongRunScale(s.Settings.HorizonDays, serialCorrelation ?? 0);
        var horizonVolatility = dailyVolatility * horizonScale;
        var robustDailyVolatility = dailyVolatility;
        // Residual variance is shrunk toward a constant-correlation target, and Math.Max keeps the
        // robust figure at or above the plain one. For example, residual 1e-4, shrinkage 0.3 and
        // target 2e-4 give 0.7e-4+0.6e-4=1.3e-4.
        if (s.ResidualShrinkageIntensity is double shrinkage && shrinkage > 0 && s.ResidualAverageCorrelation is double averageCorrelation)
        {
            var residualVariances = s.ResidualCovariance.Select((row, i) => row[i]).ToArray();
            var correlatedVolatility = w.Select((weight, i) => weight * Math.Sqrt(residualVariances[i])).Sum();
            var independentVariance = w.Select((weight, i) => weight * weight * residualVariances[i]).Sum();
            // The target mixes full correlation, (Σ w·σ)², with independence, Σ w²σ², by the
            // average residual correlation.
            var targetVariance = averageCorrelation * correlatedVolatility * correlatedVolatility + (1 - averageCorrelation) * independentVariance;
            robustDailyVolatility = Math.Sqrt(factorVariance + Math.Max(residualVariance, (1 - shrinkage) * residualVariance + shrinkage * targetVariance));
        }
        var effectiveObservations = s.EffectiveObservations;
        // Scales up assets held on fewer days than the effective sample. For example, an active
        // fraction of 0.4 gives a factor of √2.5 ≈ 1.58.
        var inMarketWeights = w.Select((weight, i) => weight * InverseSqrtScale(s.Assets[i].ActiveFraction, effectiveObservations)).ToArray();
        // The floor at totalVariance keeps in-market volatility from falling below the plain daily
        // volatility.
        var inMarketDailyVolatility = Math.Sqrt(Math.Max(totalVariance, Dot(inMarketWeights, MatrixVector(s.AssetCovariance, inMarketWeights))));
        // The VaR multipliers are the standard normal 95% and 99% quantiles, and 2.3378 is the
        // normal expected-shortfall factor at 97.5%. Scenario returns are weighted sums of
        // per-asset returns, with an absent asset counting as 0.
        var result = s with
        {
            NetWeight = w.Sum(),
            GrossWeight = w.Sum(Math.Abs),
            DailyVolatility = dailyVolatility,
            AnnualizedVolatility = dailyVolatility * annualizationScale,
            HorizonVolatility = horizonVolatility,
            ValueAtRisk95 = 1.6448536269514722 * horizonVolatility,
            ValueAtRisk95Amount = 1.6448536269514722 * horizonVolatility * s.PortfolioValue,
            ValueAtRisk99 = 2.3263478740408408 * horizonVolatility,
            ValueAtRisk99Amount = 2.3263478740408408 * horizonVolatility * s.PortfolioValue,
            ExpectedShortfall975 = 2.3378027922013898 * horizonVolatility,
            ExpectedShortfall975Amount = 2.3378027922013898 * horizonVolatility * s.PortfolioValue,
            SerialCorrelation = serialCorrelation,
            HorizonScale = horizonScale,
            RobustDailyVolatility = robustDailyVolatility,
            RobustAnnualizedVolatility = robustDailyVolatility * annualizationScale,
            InMarketDailyVolatility = inMarketDailyVolatility,
            InMarketAnnualizedVolatility = inMarketDailyVolatility * annualizationScale,
            FactorDailyVariance = factorVariance,
            ResidualDailyVariance = residualVariance,
            Assets = assets,
            Factors = factors.Select((f, i) => f with { PortfolioExposure = factorExposures[i], Contribution = CreateContribution(f.Id, f.Name, f.Group, factorExposures[i] * factorCovarianceExposures[i]) }).ToArray(),
            ResidualContribution = CreateContribution(FactorRiskStrings.factor_risk_residual_key, FactorRiskStrings.factor_risk_residual_label, FactorRiskStrings.factor_risk_residual_description, residualVariance),
            Groups = assets.GroupBy(a => a.Group, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => CreateContribution(g.Key, g.Key, g.Key, g.Sum(c => c.Contribution.DailyVarianceContribution))).ToArray(),
            Sectors = assets.Any(a => a.Sector?.SectorId == FactorRiskStrings.uncategorized) ? Enumerable.Range(0, assets.Length).GroupBy(i => assets[i].Sector?.SectorId ?? FactorRiskStrings.uncategorized, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => { var factor = g.Sum(i => factorContributions[i]); var total = g.Sum(i => assets[i].Contribution.DailyVarianceContribution); return new FactorRiskSectorResult { Key = g.Key, FactorExposure = factor, ResidualContribution = total - factor, TotalRiskContribution = total, TotalRiskPercent = total / totalVariance }; }).ToArray() : [],
            Scenarios = s.Scenarios.Select(r => { var direct = s.Assets.Select((a, i) => w[i] * r.AssetReturns.GetValueOrDefault(a.Id)).Sum(); var propagated = s.Assets.Select((a, i) => w[i] * r.PropagatedAssetReturns.GetValueOrDefault(a.Id)).Sum(); return r with { PortfolioReturn = direct, PortfolioPnl = direct * s.PortfolioValue, PropagatedPortfolioReturn = propagated, PropagatedPortfolioPnl = propagated * s.PortfolioValue }; }).ToArray()
        };
        // A non-finite VaR amount, for example from an overflowing PortfolioValue product, stops
        // the result.
        Require(double.IsFinite(result.ValueAtRisk95Amount), FactorRiskStrings.factor_risk_value_at_risk95_finite, FactorRiskStrings.factor_risk_value_at_risk95_invalid);
        // The tolerance is 1e-10 relative to the variance, or absolute 1e-10 when the variance is
        // below 1.
        Require(Math.Abs(assets.Sum(a => a.Contribution.DailyVarianceContribution) - totalVariance) <= 1e-10 * Math.Max(1, totalVariance), FactorRiskStrings.factor_risk_reweighted_contributions_incorrect, FactorRiskStrings.factor_risk_reweighted_contributions_mismatch);
        return result;
    }
}
