/*
 * Backtests the factor risk model out of sample over the most recent dates. At each evaluation
 * date it re-estimates the model on a trailing window, forecasts portfolio volatility and a
 * one-sided VaR, and records whether the realized return breached it. The collected points feed
 * breach counts, binomial tail and Kupiec statistics, an independence test, a check on the spread
 * of standardized returns, and per-factor exposure stability. Each failed check adds a localized
 * message, and the run passes only when there are none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using WELVORO.Core.Localization;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    private static FactorRiskValidationResult Validate(DateOnly[] dates,
        bool[] valueAvailable,
        double[][] factorReturns,
        double[][] assetReturns,
        double[] weights,
        string[] factorNames,
        FactorRiskSettings settings,
        CancellationToken cancellationToken)
    {
        // The test period can't eat into the minimum estimation history: with 400 dates, a 250
        // minimum and 252 requested, 150 points are validated.
        int validationCount = Math.Min(settings.ValidationObservations, dates.Length - settings.MinimumObservations);
        if (validationCount < settings.MinimumValidationObservations || settings.ValidationObservations == 0)
        {
            return new FactorRiskValidationResult
            {
                UnavailableReason = RiskText.Format(
                    RiskText.Tx.bfp(),
                    settings.MinimumObservations + settings.MinimumValidationObservations,
                    RiskText.Tx.bex())
            };
        }

        var points = new List<FactorRiskValidationPoint>();
        var exposures = new List<double[]>();
        double squaredError = 0.0;
        // Each step refits on a window that starts LookbackObservations rows back, or at the first
        // row, and ends at the evaluation index.
        for (int evaluation = dates.Length - validationCount; evaluation < dates.Length; evaluation++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var model = EstimateModel(factorReturns, assetReturns,
                Math.Max(0, evaluation - settings.LookbackObservations), evaluation, settings, cancellationToken);
            // Portfolio exposure to each factor is the weighted sum of asset betas.
            double[] exposure = Enumerable.Range(0, factorNames.Length)
                .Select(factor => Enumerable.Range(0, weights.Length)
                    .Sum(asset => weights[asset] * model.Betas[asset][factor]))
                .ToArray();
            double realized = Dot(weights, assetReturns[evaluation]);
            // This uses the evaluation date's realized factor returns, so it measures how well the
            // fitted betas explain the return rather than forecasting it.
            double conditionalForecast = Dot(weights, model.Intercepts) + Dot(exposure, factorReturns[evaluation]);
            squaredError += Math.Pow(realized - conditionalForecast, 2.0);

            double forecastVolatility = Math.Sqrt(Finite(
                Dot(weights, MatrixVector(model.AssetCovariance, weights)),
                "factor risk forecast variance"));
            // Stored exposures are scaled by each factor's standard deviation, which puts factors
            // on a common volatility scale for the stability check.
            exposures.Add(exposure
                .Select((value, factor) => value * Math.Sqrt(Math.Max(0.0, model.FactorCovariance[factor][factor])))
                .ToArray());
            // The one-sided 95% multiplier matches the 5% null rate of the Kupiec and binomial
            // tests. A breach is a realized return below minus VaR.
            double varValue = 1.6448536269514722 * forecastVolatility;
            // The 99% flag uses the tighter multiplier and is tested against a 1% rate.
            points.Add(new FactorRiskValidationPoint(dates[evaluation - 1], dates[evaluation],
                forecastVolatility, varValue, realized, realized < -varValue)
            {
                Breach99 = realized < -2.3263478740408408 * forecastVolatility
            });
        }

        int breaches = points.Count(static point => point.Breach);
        int breaches99 = points.Count(static point => point.Breach99);
        double breachRate = (double)breaches / validationCount;
        double meanRealized = points.Average(static point => point.RealizedReturn);
        // Sample standard deviation, with n-1 in the denominator.
        double realizedVolatility = Math.Sqrt(points.Sum(point =>
            Math.Pow(point.RealizedReturn - meanRealized, 2.0)) / (validationCount - 1));
        // This is null when any forecast is zero or non-finite or any realized return is
        // non-finite. A null here also leaves the kurtosis bounds unset.
        double? standardizedRootMeanSquare = points.All(static point =>
            point.ForecastDailyVolatility > 0.0 && point.ForecastDailyVolatility < double.MaxValue &&
            double.IsFinite(point.RealizedReturn))
            ? Math.Sqrt(points.Average(static point =>
                Math.Pow(point.RealizedReturn / point.ForecastDailyVolatility, 2.0)))
            : null;

        double nullLogLikelihood = breaches * Math.Log(0.05) + (validationCount - breaches) * Math.Log(0.95);
        // Zero-count terms are dropped because 0 × log 0 would give NaN. With 100 points and 10
        // breaches, the null is -34.57, the alternative -32.51 and the ratio 4.13.
        double alternativeLogLikelihood = (breaches == 0 ? 0.0 : breaches * Math.Log(breachRate)) +
                                          (breaches == validationCount
                                              ? 0.0
                                              : (validationCount - breaches) * Math.Log(1.0 - breachRate));
        // Clamped at zero so rounding can't produce a negative statistic.
        double kupiecLikelihoodRatio = Math.Max(0.0, 2.0 * (alternativeLogLikelihood - nullLogLikelihood));
        // These are upper-tail probabilities, so only too many breaches can fail these tests,
        // never too few.
        double excessBreachProbability95 = Binomial(validationCount, breaches, 0.05);
        double excessBreachProbability99 = Binomial(validationCount, breaches99, 0.01);
        // The last argument is the index of the first validated date.
        var (independenceLikelihoodRatio, independencePValue) =
            Independence(points, valueAvailable, dates.Length - validationCount);

        const double sampleScale = 2.5758293035489004;
        double? standardizedKurtosis = null;
        double? kurtosisLowerBound = null;
        double? kurtosisUpperBound = null;
        if (standardizedRootMeanSquare.HasValue)
        {
            double[] squaredStandardized = points.Select(static point =>
                Math.Pow(point.RealizedReturn / point.ForecastDailyVolatility, 2.0)).ToArray();
            double meanSquared = squaredStandardized.Average();
            // Kurtosis is the mean of z⁴ over the squared mean of z². It is floored at the normal
            // value 3, so the bounds are never narrower than under normality.
            standardizedKurtosis = meanSquared > 0.0
                ? Math.Max(3.0, squaredStandardized.Average(static value => value * value) / (meanSquared * meanSquared))
                : 3.0;
            double standardError = Math.Sqrt((standardizedKurtosis.Value - 1.0) / validationCount);
            // With kurtosis 3 and 250 points the standard error is about 0.0894, which puts the
            // bounds near 0.877 and 1.109 for the standardized RMS.
            kurtosisLowerBound = Math.Sqrt(Math.Max(0.0, 1.0 - sampleScale * standardError));
            kurtosisUpperBound = Math.Sqrt(1.0 + sampleScale * standardError);
        }

        var failures = new List<string>();
        if (validationCount < 60)
        {
            failures.Add(RiskText.Format(RiskText.Tx.bfr(), validationCount, 60));
        }

        // A null RMS fails here. Otherwise both bounds are set, since all three come from the same
        // HasValue branch.
        if (standardizedRootMeanSquare is not { } rootMeanSquare || !double.IsFinite(rootMeanSquare))
        {
            failures.Add(RiskText.Tx.bft());
        }
        else if (rootMeanSquare < kurtosisLowerBound || rootMeanSquare > kurtosisUpperBound)
        {
            failures.Add(RiskText.Format(RiskText.Tx.bfu(), rootMeanSquare,
                kurtosisLowerBound, kurtosisUpperBound, validationCount));
        }

        // Pass or fail rests on these tail probabilities and the independence p-value. The Kupiec
        // ratio and its p-value are reported only.
        if (excessBreachProbability95 < 0.05)
        {
            failures.Add(RiskText.Format(RiskText.Tx.bfs(), breaches, validationCount, breachRate));
        }

        if (excessBreachProbability99 < 0.05)
        {
            failures.Add(RiskText.Format(RiskText.Tx.bfq(), breaches99, validationCount));
        }

        if (independencePValue < 0.01)
        {
            failures.Add(RiskText.Tx.bfv());
        }

        // ZeroReturnRootMeanSquareError is the error of always predicting zero, a baseline for the
        // reconstruction error. KupiecPValue is erfc(√(LR/2)), the one-degree chi-square tail.
        return new FactorRiskValidationResult
        {
            Observations = validationCount,
            Breaches = breaches,
            BreachRate = breachRate,
            Breaches99 = breaches99,
            BreachRate99 = (double)breaches99 / validationCount,
            ExcessBreachProbability95 = excessBreachProbability95,
            ExcessBreachProbability99 = excessBreachProbability99,
            MeanForecastDailyVolatility = points.Average(static point => point.ForecastDailyVolatility),
            RealizedDailyVolatility = realizedVolatility,
            StandardizedReturnRootMeanSquare = standardizedRootMeanSquare,
            KupiecLikelihoodRatio = kupiecLikelihoodRatio,
            IndependenceLikelihoodRatio = independenceLikelihoodRatio,
            IndependencePValue = independencePValue,
            ConditionalReconstructionRootMeanSquareError = Math.Sqrt(squaredError / validationCount),
            ZeroReturnRootMeanSquareError = Math.Sqrt(points.Average(static point =>
                point.RealizedReturn * point.RealizedReturn)),
            StandardizedReturnKurtosis = standardizedKurtosis,
            StandardizedReturnLowerBound = kurtosisLowerBound,
            StandardizedReturnUpperBound = kurtosisUpperBound,
            ExposureStability = factorNames.Select((name, factor) =>
                Stability(name, factor, exposures.Select(row => row[factor]).ToArray())).ToArray(),
            KupiecPValue = ComplementaryErrorFunction(Math.Sqrt(kupiecLikelihoodRatio / 2.0)),
            Passed = failures.Count == 0,
            Failures = failures,
            Available = true,
            Points = points
        };
    }
}
