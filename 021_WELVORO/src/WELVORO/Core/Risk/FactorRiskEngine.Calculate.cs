/*
 * Validates a factor risk request, aligns asset and factor return histories on shared dates, and
 * turns them into a portfolio risk result. Inputs are checked and sorted by ordinal id. Per-series
 * dictionaries then give the dates used for regression, adjacency and tail history. The estimated
 * model feeds fit statistics, residual shrinkage, lagged covariance, scenarios, validation and
 * covariance audits, and a growing list of diagnostic sentences records every threshold the data
 * misses. The assembled result is passed through Reweight before the historical tail is computed,
 * and the tail and diagnostics are attached last.
 */
namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine : IFactorRiskEngine
{
    /// <summary>
    /// All validation happens before any series is read. Each later step indexes assets and factors
    /// by their position after the ordinal sort, so rows, betas, result entries and weight arrays
    /// share one order.
    /// </summary>
    public FactorRiskResult Calculate(
        FactorRiskInput input,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the input is even null-checked, and the token is passed
        // on to every expensive helper below.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(input);
        ValidateSettings(input.Settings);
        Require(input.AsOf != default, Text.AsOfParameter(), Text.AsOfRequiredMessage());
        Require(!string.IsNullOrWhiteSpace(input.BaseCurrency), Text.BaseCurrencyParameter(),
            Text.BaseCurrencyRequiredMessage());
        // Portfolio value must be finite, strictly positive and at most 1e18; zero, negative, NaN
        // or infinity are rejected.
        Require(double.IsFinite(input.PortfolioValue) && input.PortfolioValue > 0d
                && input.PortfolioValue <= 1e18,
            Text.PortfolioValueParameter(), Text.PortfolioValueMessage());
        IReadOnlyList<FactorRiskAsset>? assetObservations = input.Assets;
        // Between 1 and 128 assets and between 1 and 32 factors are accepted; scenarios must be
        // non-null but may be empty, up to 100.
        Require(assetObservations != null && assetObservations.Count > 0 && assetObservations.Count <= 128,
            Text.AssetsParameter(), Text.AssetCountMessage());
        IReadOnlyList<FactorRiskFactor>? factorObservations = input.Factors;
        Require(factorObservations != null && factorObservations.Count > 0 && factorObservations.Count <= 32,
            Text.FactorsParameter(), Text.FactorCountMessage());
        IReadOnlyList<FactorRiskScenario>? scenarios = input.Scenarios;
        Require(scenarios != null && scenarios.Count <= 100, Text.ScenariosParameter(),
            Text.ScenarioCountMessage());
        // MinimumObservations must exceed the factor count plus two, so with 3 factors it must be
        // at least 6.
        Require(input.Settings.MinimumObservations > input.Factors.Count + 2,
            Text.MinimumObservationsParameter(), Text.MinimumObservationsMessage());
        // Sorting keeps identical inputs independent of caller enumeration order.
        FactorRiskAsset[] assets = input.Assets
            .OrderBy(asset => asset.Id, StringComparer.Ordinal).ToArray();
        // Factors are sorted the same way as assets, which fixes the column order of factorRows
        // and of the beta vectors.
        FactorRiskFactor[] factors = input.Factors.OrderBy(f => f.Id, StringComparer.Ordinal).ToArray();
        Require(assets.All(asset => !string.IsNullOrWhiteSpace(asset.Id))
                && factors.All(f => !string.IsNullOrWhiteSpace(f.Id)),
            Text.IdentifierParameter(), Text.IdentifierRequiredMessage());
        // Duplicate ids in either list are rejected, since ids later become dictionary keys for
        // exposures.
        RequireUniqueNames(assets.Select(asset => asset.Id), Text.AssetIdsParameter());
        RequireUniqueNames(factors.Select(f => f.Id), Text.FactorIdsParameter());
        for (int index = 0; index < assets.Length; index++)
        {
            FactorRiskAsset asset = assets[index];
            Require(!string.IsNullOrWhiteSpace(asset.Group), Text.GroupParameter(),
                string.Concat(Text.AssetPrefix(), asset.Id, Text.GroupRequiredSuffix()));
            RequireBounded(asset.Weight);
        }
        // Requiring one non-zero weight guarantees investedIndexes is non-empty, so the Max and
        // Min calls further down always have elements.
        Require(assets.Any(asset => asset.Weight != 0d), Text.WeightsParameter(),
            Text.InvestedAssetRequiredMessage());

        Dictionary<DateOnly, double>[] assetReturns = assets
            .Select(asset => YearKey(asset.Id, asset.Returns, DateOnly.MaxValue)).ToArray();
        Dictionary<DateOnly, double>[] factorReturns = factors
            .Select(factor => YearKey(factor.Id, factor.Returns, DateOnly.MaxValue)).ToArray();
        // Asset series come first and factor series after them; observationLists below uses the
        // same order, so availability index i is asset i for every i below assets.Length.
        Dictionary<DateOnly, double>[] allSeries = assetReturns.Concat(factorReturns).ToArray();

        // The union of all dates, including dates after AsOf, is kept so the excluded-date count
        // can report everything that was dropped.
        HashSet<DateOnly> selectedDates = allSeries.SelectMany(series => series.Keys).ToHashSet();
        IReadOnlyList<FactorRiskObservation>[] observationLists = assets.Select(asset => asset.Returns)
            .Concat(factors.Select(factor => factor.Returns)).ToArray();
        Dictionary<DateOnly, DateOnly?>[] availability = observationLists
            .Select(observations => observations.ToDictionary(
                observation => observation.Date,
                observation => observation.PreviousDate))
            .ToArray();
        // PreviousDate must be present on every observation or on none; a mix of the two is
        // rejected.
        bool hasTimestamps = availability.Any(series => series.Values.Any(value => value.HasValue));
        Require(!hasTimestamps || availability.All(series => series.Values.All(value => value.HasValue)),
            Text.TimestampsParameter(), Text.TimestampConsistencyMessage());
        // A date is aligned only if it is on or before AsOf and every asset and every factor
        // series has it, so one series missing a day removes that day for all.
        DateOnly[] alignedDates = selectedDates
            .Where(date => date <= input.AsOf && allSeries.All(series => series.ContainsKey(date)))
            .Order().ToArray();
        Require(alignedDates.Length >= input.Settings.MinimumObservations,
            Text.ObservationsParameter(),
            string.Concat(
                Text.CountPrefix(),
                alignedDates.Length.ToString(),
                Text.ObservationsAvailableInfix(),
                input.Settings.MinimumObservations.ToString(),
                Text.ObservationsRequiredSuffix()));

        HashSet<DateOnly> alignedDateSet = alignedDates.ToHashSet();
        // Only assets with non-zero weight count toward the invested window and the historical
        // tail.
        int[] investedIndexes = Enumerable.Range(0, assets.Length)
            .Where(index => assets[index].Weight != 0d).ToArray();
        // The invested window runs from the latest first date to the earliest last date among
        // invested assets; with one asset spanning Jan 1 to Mar 31 and another Feb 1 to Apr 30, it
        // is Feb 1 to Mar 31.
        DateOnly latestInvestedStart = investedIndexes.Max(index => assetReturns[index].Keys.Min());
        DateOnly earliestInvestedEnd = investedIndexes.Min(index => assetReturns[index].Keys.Max());
        DateOnly[] investedDates = investedIndexes
            .SelectMany(index => assetReturns[index].Keys)
            .Where(date => date >= latestInvestedStart && date <= earliestInvestedEnd && date <= input.AsOf)
            .Distinct().Order().ToArray();
        // Counts invested dates that aligned dates lost, for example because a factor or a
        // zero-weight asset lacks that day.
        int omittedInvestedDates = investedDates.Count(date => !alignedDateSet.Contains(date));
        // A flag is true only when the previous aligned date is exactly one calendar day earlier;
        // a Friday followed by a Monday gives false, and the first date is always false.
        bool[] adjacentToPrevious = alignedDates
            .Select((date, index) => index > 0 && alignedDates[index - 1].AddDays(1) == date).ToArray();
        // Each row holds one date's returns in sorted factor or asset order; the series[date]
        // lookups succeed because aligned dates exist in every series.
        double[][] factorRows = alignedDates
            .Select(date => factorReturns.Select(series => series[date]).ToArray()).ToArray();
        double[][] assetRows = alignedDates
            .Select(date => assetReturns.Select(series => series[date]).ToArray()).ToArray();
        // The model uses only the most recent LookbackObservations rows; with 500 aligned dates
        // and a lookback of 250 it starts at row 250, and a lookback at or above the length starts
        // at 0.
        int regressionStart = Math.Max(0, alignedDates.Length
            - input.Settings.LookbackObservations);
        EstimateResult covariance = EstimateModel(factorRows, assetRows,
            regressionStart, alignedDates.Length, input.Settings, cancellationToken);
        FactorRiskFitDiagnostics fitDiagnostics = ComputeFitDiagnostics(covariance,
            factors.Select(factor => factor.Id).ToArray());
        (double shrinkage, double averageResidualCorrelation) =
            ResidualStatistics(covariance, cancellationToken);

        // Raw variances use all aligned rows, not just the regression window, and only drive the
        // low-variance diagnostic.
        double[] rawVarianceValues = Enumerable.Range(0, assets.Length)
            .Select(index => Variance(assetRows.Select(row => row[index]).ToArray())).ToArray();
        var diagnostics = new List<string>
        {
            Text.IntroductionNote(),
            Text.MethodNote(),
            Text.DataNote(),
            Text.LimitationNote(),
        };
        diagnostics.Add(Text.CalibrationNote());
        AddDiagnostic(diagnostics, omittedInvestedDates);
        // Skipping regressionStart + 1 flags drops the first training row, whose flag links it to
        // a date before the window, so only pairs inside the window are counted.
        int adjacentPairs = adjacentToPrevious.Skip(regressionStart + 1).Count(adjacent => adjacent);
        // A diagnostic is added when there are fewer than covariance.Count minus one adjacent
        // pairs.
        if (adjacentPairs < covariance.Count - 1)
            diagnostics.Add(string.Concat(
                Text.CountPrefix(),
                adjacentPairs.ToString(),
                Text.AdjacentPairsInfix(),
                covariance.Count.ToString(),
                Text.TrainingObservationsSuffix()));
        // Lagged covariance needs every counted pair to be adjacent and no asset date on or before
        // AsOf to be missing from the aligned set; otherwise an empty array is stored.
        bool laggedCovarianceAvailable = adjacentPairs == covariance.Count - 1
            && !assetReturns.Any(series => series.Keys.Any(date =>
                date <= input.AsOf && !alignedDateSet.Contains(date)));
        if (!laggedCovarianceAvailable)
            diagnostics.Add(Text.LaggedCovarianceSkippedNote());
        if (fitDiagnostics.EffectiveObservationsPerParameter < 10d)
            diagnostics.Add(string.Concat(
                Text.ObservationsPerParameterPrefix(),
                fitDiagnostics.EffectiveObservationsPerParameter.ToString(Text.TwoDecimalFormat()),
                Text.ObservationsPerParameterSuffix()));
        if (fitDiagnostics.MaximumAbsoluteFactorCorrelation >= 0.9)
            diagnostics.Add(string.Concat(
                Text.CorrelatedFactorsPrefix(),
                string.Join(Text.ListSeparator(), fitDiagnostics.MostCorrelatedFactorIds),
                Text.CorrelationInfix(),
                fitDiagnostics.MaximumAbsoluteFactorCorrelation.ToString(Text.CorrelationFormat()),
                Text.CorrelatedFactorsSuffix()));
        if (fitDiagnostics.FactorCorrelationConditionNumber > 100d)
            diagnostics.Add(string.Concat(
                Text.ConditionNumberPrefix(),
                fitDiagnostics.FactorCorrelationConditionNumber.ToString(Text.ConditionNumberFormat()),
                Text.ConditionNumberSuffix()));
        if (covariance.EffectiveCount < 2 * assets.Length)
            diagnostics.Add(string.Concat(
                assets.Length.ToString(),
                Text.FewObservationsInfix(),
                covariance.EffectiveCount.ToString(Text.EffectiveCountFormat()),
                Text.ShrinkageInfix(),
                shrinkage.ToString(Text.SmallNumberFormat()),
                Text.FewObservationsSuffix()));
        if (input.Settings.CovarianceShrinkage > 0d)
            diagnostics.Add(string.Concat(
                Text.CovarianceShrinkagePrefix(),
                input.Settings.CovarianceShrinkage.ToString(Text.ShrinkageFormat()),
                Text.VarianceChangeInfix(),
                covariance.MaximumVarianceChangeFromFactorShrinkage.ToString(Text.VarianceChangeFormat()),
                Text.SentenceEnd()));
        // Low-variance assets are ordered by ascending variance, so the diagnostic names the asset
        // with the smallest value.
        int[] lowVarianceIndexes = Enumerable.Range(0, assets.Length)
            .Where(index => rawVarianceValues[index] < AssetReturnNetwork.MinimumPositiveAssetVariance)
            .OrderBy(index => rawVarianceValues[index]).ToArray();
        if (lowVarianceIndexes.Length != 0)
            diagnostics.Add(string.Concat(
                lowVarianceIndexes.Length.ToString(),
                Text.LowVarianceInfix(),
                assets[lowVarianceIndexes[0]].Id,
                Text.LowVarianceValueInfix(),
                rawVarianceValues[lowVarianceIndexes[0]].ToString(Text.SmallNumberFormat()),
                Text.LowVarianceSuffix()));
        // This count also includes dates after AsOf, because selectedDates was built before the
        // AsOf filter.
        if (selectedDates.Count != alignedDates.Length)
            diagnostics.Add(string.Concat(
                Text.ExcludedDatesPrefix(),
                (selectedDates.Count - alignedDates.Length).ToString(),
                Text.ExcludedDatesSuffix()));
        if (!hasTimestamps)
            diagnostics.Add(Text.DateOnlyObservationsNote());
        // alignedDates[^1] is safe because the minimum-observation check already rejected an empty
        // list.
        if (alignedDates[^1] < input.AsOf)
            diagnostics.Add(string.Concat(
                Text.StaleDataPrefix(),
                alignedDates[^1].ToString(Text.DateFormat()),
                Text.StaleDataInfix(),
                input.AsOf.ToString(Text.DateFormat()),
                Text.SentenceEnd()));
        // Each asset without an R-squared value gets its own diagnostic line.
        for (int index = 0; index < assets.Length; index++)
        {
            if (!covariance.RSquared[index].HasValue)
                diagnostics.Add(string.Concat(Text.AssetPrefix(), assets[index].Id, Text.MissingRSquaredSuffix()));
        }

        // The result is built before the tail because the tail calculation takes the result after
        // Reweight has run.
        FactorRiskResult result = new()
        {
            SnapshotId = ComputeFactorRiskFingerprint(input, assets, factors, assetReturns, factorReturns),
            ModelVersion = CurrentVersion,
            AsOf = input.AsOf,
            DataThrough = alignedDates[^1],
            TrainingStart = alignedDates[Math.Max(0,
                alignedDates.Length - input.Settings.LookbackObservations)],
            BaseCurrency = input.BaseCurrency,
            PortfolioValue = input.PortfolioValue,
            Observations = covariance.Count,
            AlignedObservations = alignedDates.Length,
            ExcludedDates = selectedDates.Count - alignedDates.Length,
            OmittedInvestedDates = omittedInvestedDates,
            AdjacentTrainingPairs = adjacentPairs,
            EffectiveObservations = covariance.EffectiveCount,
            Settings = input.Settings,
            AssetCovariance = covariance.AssetCovariance,
            FactorCovariance = covariance.FactorCovariance,
            ResidualCovariance = covariance.ResidualCovariance,
            LaggedAssetCovariance = laggedCovarianceAvailable
                ? LagCovariance(assetRows, regressionStart,
                    covariance, cancellationToken)
                : [],
            ResidualShrinkageIntensity = shrinkage,
            ResidualAverageCorrelation = averageResidualCorrelation,
            Assets = assets.Select((asset, index) => new FactorRiskAssetResult
            {
                Id = asset.Id,
                Name = asset.Name,
                Weight = asset.Weight,
                Group = asset.Group,
                Intercept = covariance.Intercepts[index],
                Exposures = factors.Select((factor, k) => (factor.Id, Beta: covariance.Betas[index][k]))
                    .ToDictionary(x => x.Id, x => x.Beta, StringComparer.Ordinal),
                DailyVolatility = Math.Sqrt(covariance.AssetCovariance[index][index]),
                SpecificDailyVolatility = Math.Sqrt(covariance.ResidualCovariance[index][index]),
                WeightedRSquared = covariance.RSquared[index],
                Provenance = asset.Provenance,
                Sector = asset.Sector,
            }).ToArray(),
            Factors = factors.Select((factor, index) => new FactorRiskFactorResult {
                Id = factor.Id,
                Name = factor.Name,
                Group = factor.Group,
                DailyVolatility = Math.Sqrt(covariance.FactorCovariance[index][index]),
                Provenance = factor.Provenance,
            }).ToArray(),
            Scenarios = input.Scenarios.Select(new ScenarioModel(factors, assets, covariance.Betas,
                covariance.FactorCovariance).Evaluate).ToArray(),
            Validation = Validate(alignedDates, adjacentToPrevious, factorRows, assetRows,
                assets.Select(asset => asset.Weight).ToArray(),
                factors.Select(factor => factor.Id).ToArray(),
                input.Settings, cancellationToken),
            FitDiagnostics = fitDiagnostics,
            CovarianceDiagnostics = new FactorRiskCovarianceDiagnostics {
                FactorIds = factors.Select(factor => factor.Id).ToArray(),
                AssetIds = assets.Select(asset => asset.Id).ToArray(),
                DailyDecayFactor = Math.Pow(0.5, 1d / (input.Settings.CorrelationHalfLifeObservations
                    ?? input.Settings.HalfLifeObservations)),
                VolatilityDailyDecayFactor = Math.Pow(0.5,
                    1d / input.Settings.HalfLifeObservations),
                UnbiasedDivisor = 1d - 1d / covariance.EffectiveCount,
                Factor = FactorCovarianceAudit.Audit(covariance.FactorCovariance,
                    cancellationToken),
                Residual = FactorCovarianceAudit.Audit(covariance.ResidualCovariance,
                    cancellationToken),
                Asset = FactorCovarianceAudit.Audit(covariance.AssetCovariance,
                    cancellationToken),
            },
            Diagnostics = diagnostics,
        };
        // The weights are passed in the sorted asset order, which matches the order of
        // result.Assets.
        result = Reweight(result, assets.Select(asset => asset.Weight).ToArray());

        // The historical tail needs every invested asset to hold every invested date, so each
        // weighted sum below has all its terms.
        bool historyAvailable = investedDates.All(date =>
                investedIndexes.All(index => assetReturns[index].ContainsKey(date)))
            && investedDates.Select((date, index) => index == 0 || investedDates[index - 1] < date)
                .All(ordered => ordered);
        // Each portfolio return is the weight-times-return sum over invested assets; weights 0.6
        // and 0.4 with returns 1% and −0.5% give 0.006 − 0.002 = 0.004. The previous-date argument
        // comes from the first invested asset's first invested date, or null if the window is
        // empty.
        FactorRiskTailResult tail = historyAvailable
            ? ComputeTailRisk(
                investedDates,
                investedDates.Select(date => investedIndexes.Sum(index =>
                    assets[index].Weight * assetReturns[index][date])).ToArray(),
                investedDates.Length == 0 ? null : availability[investedIndexes[0]][investedDates[0]],
                result)
            : new()
            {
                UnavailableReason = Text.TailUnavailableReason(),
                HorizonDays = input.Settings.HorizonDays,
            };
        if (!historyAvailable)
            diagnostics.Add(Text.TailUnavailableReason());
        double? historicalToModel = tail.HistoricalToModelValueAtRisk99;
        // Only a historical-to-model 99% value-at-risk ratio above 1.2 adds a diagnostic; a
        // missing ratio adds none.
        if (historicalToModel.HasValue && historicalToModel.GetValueOrDefault() > 1.2)
            diagnostics.Add(string.Concat(
                Text.TailRatioPrefix(),
                historicalToModel.GetValueOrDefault().ToString(Text.TwoDecimalFormat()),
                Text.TailRatioSuffix()));

        // This overload runs on the reweighted result, after every other diagnostic has been
        // added.
        AddDiagnostic(diagnostics, result);
        // The tail is only attached here because it was computed from the result, so it could not
        // be set at construction.
        return result with { Tail = tail, Diagnostics = diagnostics };
    }
}
