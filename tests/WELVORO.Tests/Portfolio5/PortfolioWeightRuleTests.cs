/*
 * Checks the risk rules for portfolio candidate weights. A fixed two-strategy request and one
 * weight dictionary go into the candidate evaluator's collector, and the test compares the list of
 * violation codes it produces.
 */
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using Xunit;

namespace WELVORO.Tests.Portfolio5;

public class PortfolioWeightRuleTests
{
    /// <summary>
    /// Each strategy keeps its weight within [min, max]; canBeDisabled says whether it may be
    /// missing from the weights.
    /// </summary>
    private static StrategyOptimizationSpec Strategy(string id, decimal min, decimal max, bool canBeDisabled) => new()
    {
        StrategyId = id, StrategyType = "SmaCross", MinWeight = min, MaxWeight = max, CanBeDisabled = canBeDisabled, ParameterRanges = []
    };

    private static List<string> Codes(Dictionary<string, double> weights)
    {
        // Strategy a (0.2 to 0.8) may not be disabled; strategy b (0.1 to 0.6) may.
        var request = new PortfolioOptimizationRequest
        {
            Strategies = [Strategy("a", 0.2m, 0.8m, canBeDisabled: false), Strategy("b", 0.1m, 0.6m, canBeDisabled: true)],
            StartDate = DateTime.UtcNow, EndDate = DateTime.UtcNow, PortfolioReportingCurrency = "USD", AggregationModel = "Weighted"
        };
        var violations = new List<RiskViolation>();
        // The collector appends to the list it is given, so one call reports every rule a
        // candidate breaks.
        PortfolioArtifactCandidateEvaluator.CollectRiskViolations(request, weights, violations);
        return violations.Select(v => v.Code).ToList();
    }

    // Every candidate's weights are checked before it counts as feasible: all problems are listed
    // at once, a stray key is left out of the sum, and a disabled strategy skips its bounds.
    [Fact]
    public void CandidateWeightsAreCheckedAgainstTheSumTheBoundsAndWhoMayBeDisabled()
    {
        // 0.6 + 0.4 = 1.0 with both weights in bounds: no violation.
        Assert.Empty(Codes(new() { ["a"] = 0.6, ["b"] = 0.4 }));
        // x is reported as unknown, but a and b still sum to 1.0, so the sum passes.
        Assert.Equal(["PORTFOLIO_WEIGHT_UNKNOWN_STRATEGY"], Codes(new() { ["a"] = 0.6, ["b"] = 0.4, ["x"] = 0.0 }));
        // Without the unknown x the sum is 0.6. b is missing, but it may be disabled.
        Assert.Equal(["PORTFOLIO_WEIGHT_UNKNOWN_STRATEGY", "PORTFOLIO_WEIGHT_SUM_INVALID"], Codes(new() { ["a"] = 0.6, ["x"] = 0.4 }));
        // b alone sums to 0.5, and a is missing though it may not be disabled. The sum violation
        // is listed first.
        Assert.Equal(["PORTFOLIO_WEIGHT_SUM_INVALID", "PORTFOLIO_STRATEGY_CANNOT_BE_DISABLED"], Codes(new() { ["b"] = 0.5 }));
        // 0.9 is above a's maximum of 0.8, while the sum is still 1.0.
        Assert.Equal(["PORTFOLIO_WEIGHT_OUTSIDE_STRATEGY_BOUNDS"], Codes(new() { ["a"] = 0.9, ["b"] = 0.1 }));
        // A NaN weight breaks the sum check and is also reported as an invalid weight of its own.
        Assert.Equal(["PORTFOLIO_WEIGHT_SUM_INVALID", "PORTFOLIO_WEIGHT_INVALID"], Codes(new() { ["a"] = double.NaN, ["b"] = 0.4 }));
    }
}
