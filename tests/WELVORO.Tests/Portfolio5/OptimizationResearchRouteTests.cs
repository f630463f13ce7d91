/*
 * Checks the optimization research surface, both through its HTTP route and through the analysis
 * method directly. The route answers not found for an unknown optimization and a bad request for a
 * malformed id. The analysis is given a small four-row result table, and the test checks the
 * ranked table, the Pareto set, the 3D surface and the arguments it refuses.
 */
using System.Net;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Portfolio5;

public class OptimizationResearchRouteTests
{
    [Fact]
    public async Task TheResearchRoutesAnswerNotFoundOnAnEmptyDataFolderAndRefuseABadQuery()
    {
        await using var host = await ApiHost.StartAsync();

        // The surface and candidate-command routes resolve JobHistoryCatalogService first, whose
        // remote job database stops at the hidden table Localization.Messages (RemoteJobDatabase.cs:412).
        var frontier = await host.Http.GetAsync("/api/v1/optimize/missing/frontier");
        // The body carries the research error code, not just the status.
        Assert.Equal(HttpStatusCode.NotFound, frontier.StatusCode);
        Assert.Contains(ErrorCodes.ResearchFrontierRequired, await frontier.Content.ReadAsStringAsync());

        // %2F decodes to a slash, so the id becomes "../x". The route refuses it with 400 instead
        // of looking it up.
        var badName = await host.Http.GetAsync("/api/v1/optimize/..%2Fx/frontier");
        Assert.Equal(HttpStatusCode.BadRequest, badName.StatusCode);
    }

    /// <summary>
    /// Each row is a successful backtest with a return, a drawdown and a target score. Slow is
    /// fixed at 20, so only Fast varies across the rows.
    /// </summary>
    private static OptimizationBacktestResultDto Row(string id, decimal ret, decimal dd, double target, int fast) => new()
    {
        BacktestId = id, Success = true, TotalReturnPct = ret, MaxDrawdownPct = dd, TargetMetricValue = target,
        Parameters = new() { ["Fast"] = fast, ["Slow"] = 20 }
    };

    [Fact]
    public void TheSurfaceRanksByTheMetricKeepsTheUndominatedAndRefusesAnUnknownKind()
    {
        var table = new OptimizationResultResponse
        {
            Id = "opt",
            Status = "Completed",
            Results =
            [
                Row("a", 10m, 5m, 1.0, 5),
                Row("b", 8m, 6m, 3.0, 10),   // dominated by a: less return, more drawdown
                Row("c", 15m, 9m, 2.0, 15),
                Row("d", 0m, 0m, 0.5, 20) with { Success = false }
            ]
        };

        // Analyzes the objective surface over the Fast and Slow axes.
        var surface = OptimizationResearchService.AnalyzeSurface(table, OptimizationSurfaceKinds.Objective, 0.75, 2, 2, "Fast", "Slow", null, CancellationToken.None);

        // The failed row d is left out, leaving 3 candidates.
        Assert.Equal(3, surface.CandidateCount);
        // By target metric the order is b (3.0), c (2.0), a (1.0), and the table keeps the first
        // two.
        Assert.Equal(["b", "c"], surface.Table.Select(p => p.BacktestId));
        // a (10% return, 5% drawdown) and c (15%, 9%) beat each other on one measure each, so both
        // stay. b (8%, 6%) is worse than a on both and drops out.
        Assert.Equal(["a", "c"], surface.Pareto.Select(p => p.BacktestId));
        Assert.Equal(2, surface.Surface3d.Count);
        // "sharpe" is not a surface kind the method knows.
        Assert.Throws<ArgumentException>(() => OptimizationResearchService.AnalyzeSurface(table, "sharpe", 0.75, 0, 10, null, null, null, CancellationToken.None));
        // 1.0 is refused where 0.75 was accepted.
        Assert.Throws<ArgumentException>(() => OptimizationResearchService.AnalyzeSurface(table, OptimizationSurfaceKinds.Objective, 1.0, 0, 10, null, null, null, CancellationToken.None));
    }
}
