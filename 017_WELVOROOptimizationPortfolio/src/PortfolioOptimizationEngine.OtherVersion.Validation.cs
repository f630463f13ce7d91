/*
 * Checks a portfolio optimization request before any search runs and throws at the first rule it
 * breaks, so a request that returns normally has passed every check below in one fixed order. It
 * first requires each settings section and a non-empty strategy list with no null entries. It then
 * checks dates, cash, aggregation model and reporting currency, followed by strategy identities,
 * constraints, robustness, fitness and per-strategy data, sizing and parameter settings. Weight
 * budgets among enabled strategies come next, then search settings, and a final
 * feasible-allocation check runs last. Most failures are ArgumentException, options the search
 * does not handle are NotSupportedException, and a weight-capacity shortfall raises
 * PortfolioRequestValidationException.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Optimization.Portfolio;

public sealed partial class PortfolioOptimizationEngine
{
    public static void ValidateRequest(PortfolioOptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The optional factor-risk block is validated before any other field, so its own
        // exceptions surface ahead of every check below; a null block is simply skipped.
        request.FactorRisk?.Validate();

        // The section presence checks run before any member of Strategies, Constraints, Fitness,
        // Search or Robustness is read, so later code can dereference them without guards.
        if (request.Strategies == null)
            throw new ArgumentException("Portfolio optimization strategies are required.", nameof(request));
        if (request.Constraints == null)
            throw new ArgumentException("Portfolio optimization constraints are required.", nameof(request));
        if (request.Fitness == null)
            throw new ArgumentException("Portfolio optimization fitness settings are required.", nameof(request));
        if (request.Search == null)
            throw new ArgumentException("Portfolio optimization search settings are required.", nameof(request));
        if (request.Robustness == null)
            throw new ArgumentException("Portfolio optimization robustness settings are required.", nameof(request));
        if (request.Strategies.Count == 0)
            throw new ArgumentException("At least one portfolio optimization strategy is required.", nameof(request));
        if (request.Strategies.Any(strategy => strategy == null))
            throw new ArgumentException("Portfolio optimization strategies cannot contain null entries.", nameof(request));

        if (request.EndDate <= request.StartDate)
            throw new ArgumentException("EndDate must be after StartDate.", nameof(request));
        // Both ends must carry DateTimeKind.Utc; a value whose clock time is UTC but whose Kind is
        // Unspecified or Local is still rejected.
        if (request.StartDate.Kind != DateTimeKind.Utc || request.EndDate.Kind != DateTimeKind.Utc)
            throw new ArgumentException("StartDate and EndDate must be UTC timestamps.", nameof(request));

        if (request.StartingCash <= 0m)
            throw new ArgumentException("StartingCash must be greater than zero.", nameof(request));

        // The comparison is ordinal and exact, so a variant such as "perSymbolPnl" or one with
        // padding fails with NotSupportedException rather than ArgumentException.
        if (!string.Equals(request.AggregationModel, "PerSymbolPnl", StringComparison.Ordinal))
            throw new NotSupportedException(
                "Only AggregationModel=PerSymbolPnl is supported by this portfolio search implementation.");

        // Only length and letter class are checked: char.IsLetter accepts lowercase and non-ASCII
        // letters, so "usd" passes while "US1" and "US" fail.
        if (request.PortfolioReportingCurrency == null ||
            request.PortfolioReportingCurrency.Length != 3 ||
            request.PortfolioReportingCurrency.Any(chr => !char.IsLetter(chr)))
            throw new ArgumentException(
                "PortfolioReportingCurrency must be a three-letter reporting currency code.", nameof(request));

        // Identifiers and types are rejected rather than trimmed, so " alpha" fails instead of
        // becoming "alpha". This loop runs before the duplicate search so the grouping keys are
        // never null.
        foreach (var strategy in request.Strategies)
        {
            if (string.IsNullOrWhiteSpace(strategy.StrategyId) ||
                !string.Equals(strategy.StrategyId, strategy.StrategyId.Trim(), StringComparison.Ordinal))
                throw new ArgumentException(
                    "Portfolio strategy identifiers cannot be empty or contain leading or trailing whitespace.",
                    nameof(request));
            if (string.IsNullOrWhiteSpace(strategy.StrategyType) ||
                !string.Equals(strategy.StrategyType, strategy.StrategyType.Trim(), StringComparison.Ordinal))
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' StrategyType must not be empty or contain " +
                    "leading or trailing whitespace.",
                    nameof(request));
        }

        // Grouping uses ordinal comparison, so "Alpha" and "alpha" count as distinct strategies;
        // only the first duplicated key found is reported.
        var duplicateStrategy = request.Strategies
            .GroupBy(strategy => strategy.StrategyId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateStrategy != null)
            throw new ArgumentException(
                $"Duplicate strategy identifier '{duplicateStrategy.Key}' is not allowed.", nameof(request));

        // The "is < 0m" pattern does not match null, so an unset drawdown limit passes and only a
        // configured negative value throws.
        if (request.Constraints.MaxDrawdownPct is < 0m)
            throw new ArgumentException("MaxDrawdownPct cannot be negative.", nameof(request));
        if (request.Constraints.MaxEquityJumpPct is not null && request.Constraints.MaxEquityJumpPct.Value < 0m)
            throw new ArgumentException("MaxEquityJumpPct cannot be negative.", nameof(request));
        // The IsFinite test is needed because NaN fails every relational pattern and would
        // otherwise slip past the range check; the accepted range is (0,100], so 100 passes and 0
        // fails.
        if (!double.IsFinite(request.Constraints.EquityJumpPercentile) ||
            request.Constraints.EquityJumpPercentile is <= 0d or > 100d)
            throw new ArgumentException(
                "EquityJumpPercentile must be greater than zero and no more than 100.", nameof(request));

        // The minimum is capped by whichever is lower. For example, MaxActiveStrategies 3 with
        // five strategies gives 3, so MinActiveStrategies must be 1 to 3. A MaxActiveStrategies of
        // 0 makes every MinActiveStrategies fail here.
        var activeStrategyCount = Math.Min(
            request.Constraints.MaxActiveStrategies,
            request.Strategies.Count);
        if (request.Constraints.MinActiveStrategies < 1 ||
            request.Constraints.MinActiveStrategies > activeStrategyCount)
            throw new ArgumentException(
                "MinActiveStrategies must be at least one and cannot exceed the lower of MaxActiveStrategies " +
                "and the configured strategy count.",
                nameof(request));

        // As with the drawdown limit, a null weight cap does not match the pattern and passes; 0
        // and 1 are both allowed.
        if (request.Constraints.MaxSingleStrategyWeight is < 0m or > 1m)
            throw new ArgumentException(
                "MaxSingleStrategyWeight must lie inside [0,1] when configured.", nameof(request));
        // These three limits are rejected whenever they are set at all, even to a value that would
        // never bind.
        if (request.Constraints.MaxGrossExposure is not null)
            throw new NotSupportedException(
                "MaxGrossExposure is not supported by this portfolio search implementation.");
        if (request.Constraints.MaxNetExposure is not null)
            throw new NotSupportedException(
                "MaxNetExposure is not supported by this portfolio search implementation.");
        if (request.Constraints.MaxTurnover is not null)
            throw new NotSupportedException(
                "MaxTurnover is not supported by this portfolio search implementation.");
        if (request.Constraints.MaxPairwiseCorrelation is < 0m or > 1m)
            throw new ArgumentException(
                "MaxPairwiseCorrelation must lie inside [0,1] when configured.", nameof(request));
        // The window length is only enforced when a correlation cap is configured; without the
        // cap, any window value, including zero, passes.
        if (request.Constraints.MaxPairwiseCorrelation is not null &&
            request.Constraints.CorrelationWindowDays < 4)
            throw new ArgumentException(
                "CorrelationWindowDays must contain at least four daily observations.", nameof(request));

        // String != is an ordinal, case-sensitive comparison here, so only the exact text
        // "LinearOriented" is accepted.
        if (request.Robustness.Method != "LinearOriented")
            throw new NotSupportedException(
                "Only Method=LinearOriented is supported by the validated portfolio search.");
        if (request.Robustness.InSampleDays < 1 ||
            request.Robustness.OutOfSampleDays < 1 ||
            request.Robustness.StepDays < 1 ||
            request.Robustness.MinWindows < 1)
            throw new ArgumentException(
                "Robustness InSampleDays, OutOfSampleDays, StepDays and MinWindows must each be at least one.",
                nameof(request));

        // Each fitness weight goes through the same helper together with its property name from
        // nameof, so a renamed property keeps the passed name in step with the field.
        ValidateFiniteNonNegative(nameof(request.Fitness.ReturnWeight), request.Fitness.ReturnWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.DrawdownPenaltyWeight), request.Fitness.DrawdownPenaltyWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.JumpPenaltyWeight), request.Fitness.JumpPenaltyWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.DiversityWeight), request.Fitness.DiversityWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.ProfitFactorWeight), request.Fitness.ProfitFactorWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.WinRateWeight), request.Fitness.WinRateWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.TimeWeightedTradeProfitWeight), request.Fitness.TimeWeightedTradeProfitWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.RobustnessWeight), request.Fitness.RobustnessWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.TradeCountWeight), request.Fitness.TradeCountWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.EquityLinearityWeight), request.Fitness.EquityLinearityWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.WeightConcentrationPenaltyWeight), request.Fitness.WeightConcentrationPenaltyWeight, request);
        ValidateFiniteNonNegative(nameof(request.Fitness.InfeasiblePenalty), request.Fitness.InfeasiblePenalty, request);

        // Zero and positive minimums pass; only a negative count throws.
        if (request.Fitness.MinTotalTrades is < 0)
            throw new ArgumentException("MinTotalTrades cannot be negative.", nameof(request));
        // NaN is tested explicitly because it would not match the "<= 0d or > 1d" pattern; a
        // configured value must lie in (0,1], so 1 passes and 0 fails, and null skips the check.
        if (request.Fitness.MaxWeightConcentration is { } maxWeightConcentration &&
            (double.IsNaN(maxWeightConcentration) || double.IsInfinity(maxWeightConcentration) ||
             maxWeightConcentration is <= 0d or > 1d))
            throw new ArgumentException(
                "MaxWeightConcentration must be finite and lie in (0,1] when configured.", nameof(request));

        // This second pass over the strategies relies on the identifier loop above having already
        // run, so StrategyId is usable in every message.
        foreach (var strategy in request.Strategies)
        {
            if (strategy.ParameterRanges == null)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' ParameterRanges must not be null.", nameof(request));
            if (strategy.DataProfile == null)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' must include a data profile.", nameof(request));
            if (strategy.SizingProfile == null)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' must include a sizing profile.", nameof(request));
            // The ordering check runs first, so the bound check after it only needs MinWeight >= 0
            // and MaxWeight <= 1. For example, Min 0.2 with Max 0.1 fails here, and Min 0.1 with
            // Max 1.2 fails on the next check.
            if (strategy.MaxWeight < strategy.MinWeight)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' MaxWeight must be greater than or equal to MinWeight.",
                    nameof(request));
            if (strategy.MinWeight < 0m || strategy.MaxWeight > 1m)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' weight bounds must lie inside [0,1].", nameof(request));
            if (strategy.DataProfile.Instruments == null || strategy.DataProfile.Instruments.Count == 0)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' must include at least one instrument binding.",
                    nameof(request));
            // Whitespace-only aliases are rejected as blank; the duplicate-alias search below
            // compares aliases ordinally, so "ES" and "es" are different bindings.
            if (strategy.DataProfile.Instruments.FirstOrDefault(
                    instrument => string.IsNullOrWhiteSpace(instrument.Alias)) != null)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' contains a blank instrument alias.", nameof(request));

            var duplicateInstrument = strategy.DataProfile.Instruments
                .GroupBy(instrument => instrument.Alias, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateInstrument != null)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' contains duplicate instrument alias '{duplicateInstrument.Key}'.",
                    nameof(request));

            // Like the strategy identifier, the primary instrument must be non-blank and already
            // trimmed; it is rejected, not normalized.
            if (string.IsNullOrWhiteSpace(strategy.DataProfile.PrimaryInstrumentId) ||
                !string.Equals(
                    strategy.DataProfile.PrimaryInstrumentId,
                    strategy.DataProfile.PrimaryInstrumentId.Trim(),
                    StringComparison.Ordinal))
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' must include a primary instrument identifier without leading " +
                    "or trailing whitespace.",
                    nameof(request));
            // The primary instrument is matched against each binding's SourceInstrumentId, not its
            // Alias, using exact ordinal comparison.
            if (!strategy.DataProfile.Instruments.Any(instrument => string.Equals(
                    instrument.SourceInstrumentId,
                    strategy.DataProfile.PrimaryInstrumentId,
                    StringComparison.Ordinal)))
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' primary instrument '{strategy.DataProfile.PrimaryInstrumentId}' " +
                    "is not bound by any of its instrument references.",
                    nameof(request));

            // Both resolutions go through the same helper with the strategy identifier and field
            // name, so a failure can point at the right strategy and field.
            ValidateResolution(
                strategy.StrategyId,
                nameof(strategy.DataProfile.PrimaryResolution),
                strategy.DataProfile.PrimaryResolution,
                request);
            ValidateResolution(
                strategy.StrategyId,
                nameof(strategy.DataProfile.SourceResolution),
                strategy.DataProfile.SourceResolution,
                request);
            // Tick callbacks require the source resolution text to be exactly "Tick", ordinal and
            // case-sensitive; with callbacks off, any resolution accepted above is fine.
            if (strategy.DataProfile.EnableTickCallbacks &&
                !string.Equals(strategy.DataProfile.SourceResolution, "Tick", StringComparison.Ordinal))
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' enables tick callbacks, which require tick source data.",
                    nameof(request));

            if (strategy.DataProfile.WarmupDays < 0)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' has a negative warmup period.", nameof(request));

            // The sizing mode must be explicit, non-blank and already trimmed; no default is
            // substituted when it is missing.
            if (string.IsNullOrWhiteSpace(strategy.SizingProfile.SizingMode) ||
                !string.Equals(
                    strategy.SizingProfile.SizingMode,
                    strategy.SizingProfile.SizingMode.Trim(),
                    StringComparison.Ordinal))
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' requires an explicit SizingProfile.SizingMode without " +
                    "leading or trailing whitespace.",
                    nameof(request));
            // Both scale bounds must lie in [0,1] with max not below min; for example, min 0.2
            // with max 0.1 fails, and min 0 with max 0 passes.
            if (strategy.SizingProfile.FixedLotScaleMin < 0m || strategy.SizingProfile.FixedLotScaleMin > 1m ||
                strategy.SizingProfile.FixedLotScaleMax < 0m || strategy.SizingProfile.FixedLotScaleMax > 1m ||
                strategy.SizingProfile.FixedLotScaleMax < strategy.SizingProfile.FixedLotScaleMin)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' FixedLotScale bounds must lie inside [0,1] with " +
                    "FixedLotScaleMax greater than or equal to FixedLotScaleMin.",
                    nameof(request));

            // Parameter names must be unique within one strategy under ordinal comparison; the
            // same name in two different strategies is allowed.
            var duplicateParameter = strategy.ParameterRanges
                .GroupBy(range => range.Name, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateParameter != null)
                throw new ArgumentException(
                    $"Strategy '{strategy.StrategyId}' has duplicate parameter '{duplicateParameter.Key}'.",
                    nameof(request));

            // Each range validates itself with the owning strategy identifier, and this only runs
            // after the duplicate-name check has passed.
            foreach (var range in strategy.ParameterRanges)
                range.Validate(strategy.StrategyId);
        }

        // Only enabled strategies take part in the count, positive-weight and MinWeight budget
        // checks below. Since that list can never be longer than the full list, the count test
        // effectively compares against MaxActiveStrategies.
        var activeStrategies = request.Strategies.Where(strategy => !strategy.IsDisabled).ToList();
        if (activeStrategies.Count > activeStrategyCount)
            throw new ArgumentException(
                "The number of enabled strategies cannot exceed MaxActiveStrategies.", nameof(request));
        // An enabled strategy whose effective maximum weight from GetEffectiveMaxWeight is zero or
        // below is rejected before its lower bound is compared against that same value.
        var invalidActiveWeight = activeStrategies.FirstOrDefault(strategy =>
            GetEffectiveMaxWeight(request, strategy) <= 0m);
        if (invalidActiveWeight != null)
            throw new ArgumentException(
                $"Enabled strategy '{invalidActiveWeight.StrategyId}' must have a positive effective maximum " +
                "portfolio weight.",
                nameof(request));
        // The lower bound is compared with the effective maximum rather than the raw MaxWeight, so
        // a MinWeight that passed the per-strategy check above can still fail here.
        var infeasibleLowerBound = activeStrategies.FirstOrDefault(strategy =>
            strategy.MinWeight > GetEffectiveMaxWeight(request, strategy));
        if (infeasibleLowerBound != null)
            throw new ArgumentException(
                $"Enabled strategy '{infeasibleLowerBound.StrategyId}' has MinWeight {infeasibleLowerBound.MinWeight}, " +
                $"which exceeds its effective maximum weight {GetEffectiveMaxWeight(request, infeasibleLowerBound)}.",
                nameof(request));
        // The lower bounds of enabled strategies must fit within a total weight of 1; for example,
        // 0.4 + 0.4 + 0.3 = 1.1 fails.
        if (activeStrategies.Sum(strategy => strategy.MinWeight) > 1m)
            throw new ArgumentException(
                "The sum of active strategy MinWeight values exceeds the unit portfolio budget.", nameof(request));

        // Capacity is summed over every strategy, disabled ones included, and must reach 1. For
        // example, three strategies each capped at 0.3 give 0.9, which raises
        // PortfolioRequestValidationException with a message built from the shortfall.
        var maximumCapacity = request.Strategies.Sum(strategy => GetEffectiveMaxWeight(request, strategy));
        if (maximumCapacity < 1m)
            throw new PortfolioRequestValidationException(BuildCapacityShortfallMessage(request, maximumCapacity));

        // IsFinite guards against NaN, which would pass both "< 0d" and "> 1d" tests; rates of
        // exactly 0 and 1 are allowed.
        if (!double.IsFinite(request.Search.MutationRate) ||
            request.Search.MutationRate < 0d || request.Search.MutationRate > 1d ||
            !double.IsFinite(request.Search.CrossoverRate) ||
            request.Search.CrossoverRate < 0d || request.Search.CrossoverRate > 1d)
            throw new ArgumentException(
                "MutationRate and CrossoverRate must be finite and inside [0,1].", nameof(request));
        // EliteCount must stay strictly below PopulationSize, so a population of 2 allows only one
        // elite. MaxEvaluations must cover at least one full population, and TournamentSize may
        // equal PopulationSize.
        if (request.Search.PopulationSize < 2 ||
            request.Search.MaxGenerations < 1 ||
            request.Search.EliteCount < 1 || request.Search.EliteCount >= request.Search.PopulationSize ||
            request.Search.TournamentSize < 1 || request.Search.TournamentSize > request.Search.PopulationSize ||
            request.Search.MaxEvaluations < request.Search.PopulationSize ||
            request.Search.FeasibilitySearchNodeBudget < 1)
            throw new ArgumentException(
                "Search settings require PopulationSize of at least two, MaxGenerations of at least one, " +
                "EliteCount between one and PopulationSize (exclusive), TournamentSize between one and " +
                "PopulationSize, MaxEvaluations of at least PopulationSize and a FeasibilitySearchNodeBudget " +
                "of at least one.",
                nameof(request));

        // The feasible-allocation check runs only after every field rule above has passed, and it
        // receives null as its second argument.
        ValidateFeasibleAllocation(request, null);
    }
}
