
/*
 * Derives historical tail statistics from a return series and collinearity diagnostics from a
 * factor-model fit. ComputeTailRisk compounds returns into overlapping horizon losses and ranks
 * them worst first. It reads VaR and expected shortfall off that ranking, and uses the same series
 * for population moments, a maximum-drawdown scan and worst 1-, 5- and 20-return windows. Its
 * historical 99% VaR is compared with the model VaR already held in the passed result.
 * ComputeFitDiagnostics turns raw factor covariance into correlations, then reports the strongest
 * pair and a condition number.
 */
namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{
    private static FactorRiskTailResult ComputeTailRisk(DateOnly[] dates, double[] returns, DateOnly? previousDate, FactorRiskResult result)
    {
        var horizonDays = result.Settings.HorizonDays;

        // N returns give N - horizon + 1 overlapping windows, so this guarantees at least 60
        // horizon losses; a 10-day horizon needs 69 returns.
        if (returns.Length < 60 + horizonDays - 1)
            return new FactorRiskTailResult
            {
                UnavailableReason = $"{WELVORO.Core.Resources.StringTable.aFh()}{60 + horizonDays - 1}{WELVORO.Core.Resources.StringTable.aFI()}{returns.Length}{WELVORO.Core.Resources.StringTable.aFi()}",
                HorizonDays = horizonDays
            };

        // Each loss is one minus the compounded growth over a window, and descending order puts
        // the worst loss at index 0, which Quantile and the shortfall average rely on.
        var sortedLosses = HorizonLosses(horizonDays).Select(x => x.Loss).OrderDescending().ToArray();

        var averageReturn = returns.Average();
        var centredSquareSum = returns.Sum(x => Math.Pow(x - averageReturn, 2));
        // Population variance, divided by N, which StandardisedMoment reuses.
        var variance = centredSquareSum / returns.Length;

        var wealth = 1d;
        // Peak starts at the initial wealth of 1 with index -1, so a drawdown beginning at the
        // first return reports previousDate as its peak.
        var peak = 1d;
        var maximumDrawdown = 0d;
        var drawdownPeakIndex = -1;
        var drawdownTroughIndex = -1;
        var currentPeakIndex = -1;

        for (var i = 0; i < returns.Length; i++)
        {
            wealth *= 1d + returns[i];
            if (wealth > peak)
            {
                peak = wealth;
                currentPeakIndex = i;
            }

            if (peak <= 0d) continue;

            var drawdown = 1d - wealth / peak;
            if (drawdown > maximumDrawdown)
            {
                maximumDrawdown = drawdown;
                drawdownPeakIndex = currentPeakIndex;
                drawdownTroughIndex = i;
            }
        }

        var worstWindows = new[] { 1, 5, 20 }
            .Where(x => returns.Length >= x)
            .Select(x =>
            {
                // Every start position is scored by its compounded return over x returns and the
                // lowest is kept; start equals EndIndex - x + 1, which supplies the window's first
                // date.
                var worst = Enumerable.Repeat(0, returns.Length - x + 1)
                    .Select((_, start) => (Return: returns.Skip(start).Take(x).Aggregate(1d, (growth, value) => growth * (1d + value)) - 1d, EndIndex: start + x - 1))
                    .OrderBy(row => row.Return)
                    .First();
                return new FactorRiskStressWindow(x, worst.Return, worst.Return * result.PortfolioValue, dates[worst.EndIndex - x + 1], dates[worst.EndIndex]);
            })
            .ToArray();

        // With 250 losses, TailCount(0.05) is ceil(12.5) = 13, so VaR95 is the 13th largest loss.
        // VaR99 needs 100 losses, and ES averages the worst ceil(0.025 N), which is 7 of 250.
        var var95 = Quantile(0.05, 60);
        var var99 = Quantile(0.01, 100);
        var es975 = sortedLosses.Length >= 100 ? sortedLosses.Take(TailCount(0.025)).Average() : (double?)null;
        // The larger value is taken only when both historical and model VaR99 exist; otherwise
        // this is null, which also makes the amount null.
        double? conservativeVar99 = var99 is { } historicalLoss && result.ValueAtRisk99 is { } modelLoss
            ? Math.Max(historicalLoss, modelLoss)
            : null;

        return new FactorRiskTailResult
        {
            Available = true,
            HorizonDays = horizonDays,
            Observations = returns.Length,
            From = dates[0],
            To = dates[^1],
            Skewness = StandardisedMoment(3),
            ExcessKurtosis = StandardisedMoment(4) - 3d,
            HistoricalValueAtRisk95 = var95,
            HistoricalValueAtRisk99 = var99,
            HistoricalExpectedShortfall975 = es975,
            WorstWindows = worstWindows,
            ConservativeValueAtRisk99 = conservativeVar99,
            ConservativeValueAtRisk99Amount = conservativeVar99 * result.PortfolioValue,
            HistoricalToModelValueAtRisk99 = var99.HasValue && result.ValueAtRisk99 is > 0 ? var99.Value / result.ValueAtRisk99.Value : null,
            MaximumDrawdown = maximumDrawdown,
            DrawdownPeakDate = drawdownTroughIndex >= 0 ? (drawdownPeakIndex >= 0 ? dates[drawdownPeakIndex] : previousDate) : null,
            DrawdownTroughDate = drawdownTroughIndex >= 0 ? dates[drawdownTroughIndex] : null
        };

        (double Loss, int EndIndex)[] HorizonLosses(int horizon) =>
            Enumerable.Range(horizon - 1, returns.Length - horizon + 1)
                .Select(end => (1d - returns.Skip(end - horizon + 1).Take(horizon).Aggregate(1d, (growth, x) => growth * (1d + x)), end))
                .ToArray();

        // At least one loss is always used, so a tiny probability still selects the worst loss.
        int TailCount(double probability) => Math.Max(1, (int)Math.Ceiling(probability * sortedLosses.Length));

        double? Quantile(double probability, int minimumObservations) =>
            sortedLosses.Length < minimumObservations ? null : sortedLosses[TailCount(probability) - 1];

        // Null when variance is zero, for example when all returns are equal, which leaves
        // ExcessKurtosis null too.
        double? StandardisedMoment(int order) =>
            variance > 0d ? returns.Average(x => Math.Pow(x - averageReturn, order)) / Math.Pow(variance, order / 2d) : null;
    }

    private static FactorRiskFitDiagnostics ComputeFitDiagnostics(EstimateResult fit, string[] factorIds)
    {
        var factorCount = factorIds.Length;
        var correlations = Matrix(factorCount, factorCount);
        var maximumCorrelation = 0d;
        var pair = Array.Empty<string>();
        for (var i = 0; i < factorCount; i++)
        {
            for (var j = 0; j < factorCount; j++)
            {
                // Covariance is divided by the product of standard deviations. Only pairs above
                // the diagonal compete, so with one factor the pair stays empty and the maximum
                // stays 0.
                correlations[i][j] = fit.RawFactorCovariance[i][j] / Math.Sqrt(fit.RawFactorCovariance[i][i] * fit.RawFactorCovariance[j][j]);
                if (j <= i) continue;
                var absolute = Math.Abs(correlations[i][j]);
                if (absolute <= maximumCorrelation) continue;
                maximumCorrelation = absolute;
                pair = [factorIds[i], factorIds[j]];
            }
        }

        var inverse = Inverse(correlations, 1e-10, WELVORO.Core.Resources.StringTable.aFE());
        var multipliers = Matrix(factorCount, factorCount);

        // Multiplying the inverse by each unit vector copies its columns into multipliers.
        for (var j = 0; j < factorCount; j++)
        {
            var unit = new double[factorCount];
            unit[j] = 1d;
            var response = MatrixVector(inverse, unit);
            for (var i = 0; i < factorCount; i++) multipliers[i][j] = response[i];
        }

        // The condition number is the largest absolute row sum of the correlation matrix times
        // that of its inverse.
        return new FactorRiskFitDiagnostics
        {
            FactorCount = factorCount,
            EffectiveObservationsPerParameter = fit.EffectiveCount / (factorCount + 1),
            MaximumAbsoluteFactorCorrelation = Math.Min(1d, maximumCorrelation),
            MostCorrelatedFactorIds = pair,
            FactorCorrelationConditionNumber = correlations.Max(row => row.Sum(x => Math.Abs(x))) * multipliers.Max(row => row.Sum(x => Math.Abs(x)))
        };
    }
}
