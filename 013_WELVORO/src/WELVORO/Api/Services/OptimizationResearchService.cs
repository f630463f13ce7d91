/*
 * Turns optimization output into follow-up research inputs: it builds a walk-forward request from
 * an optimization and the backtest it ran, reduces portfolio candidates to a return/drawdown
 * frontier, and enumerates parameter-index combinations whose values keep a required order across
 * axes. The private helpers read axis values of mixed types (JSON elements, CLR numbers, text) as
 * decimals so axis bounds can be compared numerically. The methods share no state and need no call
 * order.
 */
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using System.Text.Json;

namespace WELVORO.Api.Services;

public static partial class OptimizationResearchService
{
    /// <summary>
    /// Pairs the executed backtest with a walk-forward request that re-optimizes the same ranges,
    /// target metric, strategy and search configs over the backtest's own instruments, dates and
    /// execution settings.
    /// </summary>
    public static OptimizationCandidateRequestsResponse CandidateRequests(
        string optimizationId,
        string backtestId,
        OptimizationRequest optimization,
        BacktestRequest executed)
    {
        // Fails with InvalidDataException before anything is built when the backtest carries no
        // parameter values to fix.
        var parameters = executed.Parameters ?? throw new InvalidDataException("Optimization backtest has no parameters.");
        // FixedParameters keeps only executed parameters whose key matches no optimized range
        // name, compared ordinally and case-sensitively; for example, executed {fast, slow, stop}
        // with ranges fast and slow fixes only stop. The window layout is set here rather than
        // taken from either input: five rolling windows, 70% in-sample, no purge gap.
        return new OptimizationCandidateRequestsResponse
        {
            OptimizationId = optimizationId,
            BacktestId = backtestId,
            Backtest = executed,
            WalkForward = new WalkForwardRequest
            {
                Algorithm = executed.Algorithm,
                Folder = executed.Folder,
                Instruments = executed.Instruments,
                PrimaryInstrumentId = executed.PrimaryInstrumentId,
                ExecutionAccounts = executed.ExecutionAccounts,
                MarginSchedules = executed.MarginSchedules,
                FillStyleDefaults = executed.FillStyleDefaults,
                PortfolioReportingCurrency = executed.PortfolioReportingCurrency,
                CurrencyConversionRoutes = executed.CurrencyConversionRoutes,
                StartDate = executed.StartDate,
                EndDate = executed.EndDate,
                Parameters = optimization.Parameters.Select(range => range).ToList(),
                FixedParameters = parameters.Where(parameter => optimization.Parameters.All(range => range.Name != parameter.Key)).ToDictionary(parameter => parameter.Key, parameter => parameter.Value, StringComparer.Ordinal),
                TargetMetric = optimization.TargetMetric,
                OptimizationStrategy = optimization.Strategy,
                Mode = WalkForwardMode.Rolling,
                NumberOfWindows = 5,
                InSampleRatio = 0.70,
                PurgeGapDays = 0,
                MaxDegreeOfParallelism = optimization.MaxDegreeOfParallelism,
                GridSearchConfig = optimization.GridSearchConfig,
                GeneticConfig = optimization.GeneticConfig,
                WarmupDays = executed.WarmupDays,
                MaxDrawdownStopPct = executed.MaxDrawdownStopPct,
                MaxDrawdownFromStartPct = executed.MaxDrawdownFromStartPct,
                RunOn = executed.RunOn,
                AlgorithmDispatchMode = executed.AlgorithmDispatchMode,
                IndicatorHistoryDepth = executed.IndicatorHistoryDepth,
                SimulationSeed = executed.SimulationSeed,
                SimulationStartTimeUtc = executed.SimulationStartTimeUtc,
                FuturesAutoRoll = executed.FuturesAutoRoll,
                ContinuousRollHandling = executed.ContinuousRollHandling,
                ContinuousPriceMode = executed.ContinuousPriceMode,
                TerminalPositionHandling = executed.TerminalPositionHandling
            }
        };
    }

    public static PortfolioFrontierResponse Frontier(string jobId, IReadOnlyList<PortfolioCandidateResult> candidates)
    {
        // Infeasible candidates are dropped first; sorting by lowest drawdown, then highest
        // return, puts the best return of each drawdown level ahead of its ties.
        var sorted = candidates.Where(candidate => candidate.Feasible).OrderBy(candidate => candidate.Metrics.MaxDrawdownPct).ThenByDescending(candidate => candidate.Metrics.TotalReturnPct).ToList();
        decimal? bestReturn = null; var points = new List<PortfolioFrontierPoint>();
        foreach (var candidate in sorted)
        {
            // A candidate joins the frontier only if its return strictly beats every earlier
            // point. For example, sorted (dd 5, ret 10), (5, 8), (7, 9), (9, 15) yields (5, 10)
            // and (9, 15), and a later equal return is skipped.
            if (bestReturn is null || candidate.Metrics.TotalReturnPct > bestReturn.Value) { bestReturn = candidate.Metrics.TotalReturnPct; points.Add(new() { CandidateId = candidate.CandidateId, TotalReturnPct = candidate.Metrics.TotalReturnPct, MaxDrawdownPct = candidate.Metrics.MaxDrawdownPct }); }
        }
        // SourceCandidateCount counts every input, while FeasibleCandidateCount counts only those
        // that passed the feasibility filter.
        return new PortfolioFrontierResponse { JobId = jobId, SourceCandidateCount = candidates.Count, FeasibleCandidateCount = sorted.Count, Frontier = points };
    }

    /// <summary>
    /// Every key must appear in both axes and bounds, and combos needs a row for each key index
    /// plus the index given as length.
    /// </summary>
    private static IEnumerable<int> Indices(int length, int[][] combos, Dictionary<string, List<object>> axes, List<string> keys, Dictionary<string, List<int>> bounds)
    {
        // When the row at length holds more than eight entries, no combinations are built; every
        // row index except length is returned instead.
        if (combos[length].Length > 8)
        {
            return Enumerable.Range(0, combos.Length).Where(index => index != length);
        }

        // Starts with a single empty prefix and extends each prefix by one axis value index per
        // key.
        var results = new List<int[]> { Array.Empty<int>() };
        for (int axis = 0; axis < keys.Count; axis++)
        {
            var previousResults = results;

            results = previousResults.SelectMany(previous =>
            {
                return Enumerable.Range(0, axes[keys[axis]].Count)
                .Where(candidate =>
                {
                    var candidateValue = axes[keys[axis]][candidate];
                    // A candidate value passes only if it is not below the already chosen value of
                    // any earlier axis listed in this key's bounds; unfilled axes and values that
                    // can't be read as numbers never reject it. With keys [a, b], values [1, 2] on
                    // both and bounds b = [0], the tuples are (0,0), (0,1), (1,1).
                    return bounds[keys[axis]].All(index =>
                           index >= previous.Length ||
                           !CompareOptimizationAxisValue(
                               axes[keys[index]][previous[index]],
                               candidateValue,
                               out var comparison) ||
                           comparison <= 0);
                })
                .Select(candidate => previous.Append(candidate).ToArray());
            }).ToList();
        }
        // Flattens each tuple into keys.Count entries, one per key taken from that key's combos
        // row, so the output is one flat run of values rather than a list of groups.
        return results.SelectMany(combination => keys.Select((_, index) => combos[index][combination[index]]));
    }
    private static bool CompareOptimizationAxisValue(
            object left,
            object right,
            out decimal result)
    {
        // Gives false when either side can't be read, letting callers treat the pair as unordered.
        if (!TryReadOptimizationAxisDecimal(left, out var leftNumber) ||
            !TryReadOptimizationAxisDecimal(right, out var rightNumber))
        {
            result = default;

            return false;
        }

        // The result carries only the sign of the comparison, matching the comparison <= 0 test in
        // Indices.
        result = leftNumber.CompareTo(rightNumber);

        return true;
    }

    private static bool TryReadOptimizationAxisDecimal(
        object? value,
        out decimal number)
    {
        // JSON booleans count as 1 and 0, while strings, nulls, arrays and objects inside a
        // JsonElement are not read.
        if (value is JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    // Returns false for numbers outside the decimal range.
                    return element.TryGetDecimal(out number);

                case JsonValueKind.True:
                    number = 1m;
                    return true;

                case JsonValueKind.False:
                    number = 0m;
                    return true;

                default:
                    number = default;
                    return false;
            }
        }

        switch (value)
        {
            case byte byteNumber:
                number = byteNumber;
                return true;

            case sbyte signedByteNumber:
                number = signedByteNumber;
                return true;

            case short shortNumber:
                number = shortNumber;
                return true;

            case ushort unsignedShortNumber:
                number = unsignedShortNumber;
                return true;

            case int integerNumber:
                number = integerNumber;
                return true;

            case uint unsignedIntegerNumber:
                number = unsignedIntegerNumber;
                return true;

            case long longNumber:
                number = longNumber;
                return true;

            case ulong unsignedLongNumber:
                number = unsignedLongNumber;
                return true;

            case decimal decimalNumber:
                number = decimalNumber;
                return true;

            // A NaN, infinite or out-of-range float or double throws OverflowException from the
            // cast instead of returning false.
            case float floatNumber:
                number = (decimal)floatNumber;
                return true;

            case double doubleNumber:
                number = (decimal)doubleNumber;
                return true;

            // Other values are read through their invariant-culture text with NumberStyles.Float,
            // so "1.5" and "1e3" parse but "1,000" does not; a CLR bool becomes "True" or "False"
            // and fails, unlike a JSON boolean.
            default:
                return decimal.TryParse(
                    Convert.ToString(
                        value,
                        System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out number);
        }
    }
}
