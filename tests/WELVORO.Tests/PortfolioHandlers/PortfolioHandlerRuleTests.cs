/*
 * Drives the portfolio page handlers by reflection against a seeded job and checks the status
 * codes they choose for bad bounds and missing jobs. It also reads the source trade and order
 * pages straight from the serializer. Each test starts its own API host, so the seeded job exists
 * only in that host's data folder.
 */
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.PortfolioHandlers;

/// <summary>
/// The portfolio page handlers have no mapped routes, so they are called here as the program holds
/// them, with the services its start registers.
/// </summary>
public class PortfolioHandlerRuleTests
{
    /// <summary>
    /// Finds a private static method of Program by name and invokes it; arguments match by
    /// position, so they must follow the handler's parameter order exactly, and a wrong name or
    /// count fails only at run time.
    /// </summary>
    private static Task<IResult> Call(string handler, params object?[] args) =>
        (Task<IResult>)typeof(McpServerControlService).Assembly.GetType("Program")!
            .GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>
    /// Casts to IStatusCodeHttpResult, so a result that carries no status code makes the test throw
    /// instead of comparing.
    /// </summary>
    private static int? Status(IResult result) => ((IStatusCodeHttpResult)result).StatusCode;

    [Fact]
    public async Task TheCandidatePageChecksItsBoundsAndTellsAMissingJob()
    {
        await using var host = await ApiHost.StartAsync();
        var service = host.App.Services.GetRequiredService<PortfolioOptimizationService>();
        await PortfolioJobSeed.StoreAsync(host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>());

        // With both paging arguments null the handler returns the first page, which holds only the
        // seeded candidate c1.
        var page = await Call("GetPortfolioOptimizationCandidates", PortfolioJobSeed.JobId, service, null, null);
        Assert.Equal("c1", Assert.Single(((Ok<PortfolioCandidatePageResponse>)page).Value!.Candidates).CandidateId);
        // A 0 in the last argument and a -1 in the one before it are each refused with 400, while
        // a job that was never stored answers 404 on both the candidate page and the result
        // summary.
        Assert.Equal(400, Status(await Call("GetPortfolioOptimizationCandidates", PortfolioJobSeed.JobId, service, null, 0)));
        Assert.Equal(400, Status(await Call("GetPortfolioOptimizationCandidates", PortfolioJobSeed.JobId, service, -1, null)));
        Assert.Equal(404, Status(await Call("GetPortfolioOptimizationCandidates", "missing", service, null, null)));
        Assert.Equal(404, Status(await Call("GetPortfolioOptimizationResultSummary", "missing", service)));
    }

    [Fact]
    public async Task TheTradePageTakesBothUtcBoundsOrNone()
    {
        await using var host = await ApiHost.StartAsync();
        var service = host.App.Services.GetRequiredService<PortfolioOptimizationService>();
        var store = host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>();
        var utc = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Passes job-1, candidate c1 and strategy trend, then the take and the two bounds; no job
        // is seeded here, so every 400 comes from argument checks made before any load.
        Task<IResult> Trades(int? take, DateTime? from, DateTime? to) =>
            Call("GetPortfolioOptimizationCandidateTrades", "job-1", "c1", "trend", service, store, CancellationToken.None, null, take, from, to);

        // The refused cases are a from with no to, a from whose kind is Local, a from later than
        // its to, and a take of 5001.
        Assert.Equal(400, Status(await Trades(null, utc, null)));
        Assert.Equal(400, Status(await Trades(null, DateTime.SpecifyKind(utc, DateTimeKind.Local), utc)));
        Assert.Equal(400, Status(await Trades(null, utc.AddDays(1), utc)));
        Assert.Equal(400, Status(await Trades(5001, null, null)));
    }

    [Fact]
    public async Task SensitivityListsEachHeldStrategysWeightsBesideTheFitness()
    {
        await using var host = await ApiHost.StartAsync();
        var service = host.App.Services.GetRequiredService<PortfolioOptimizationService>();
        await PortfolioJobSeed.StoreAsync(host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>());

        var result = await Call("GetSensitivityPointsAsync", service, PortfolioJobSeed.JobId, CancellationToken.None);

        // If the value is not a sequence of sensitivity points, the fallback to an empty list
        // makes Assert.Single fail.
        var point = Assert.Single(((IValueHttpResult)result).Value as IEnumerable<StrategySensitivityPointResponse> ?? []);
        Assert.Equal("trend", point.StrategyId);
        // The seeded candidate holds trend at weight 0.5 with fitness 1.5, which gives one point
        // with one entry in each list.
        Assert.Equal([0.5], point.Weights);
        Assert.Equal([1.5], point.FitnessScores);
    }

    [Fact]
    public async Task TheSourceLedgerPagesTheCandidatesInstrumentsWithEachSourcesEquity()
    {
        await using var host = await ApiHost.StartAsync();
        var store = host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>();
        await PortfolioJobSeed.StoreAsync(store);
        // Limits the ledger to strategy trend on instrument i1.
        var onI1 = new Dictionary<string, HashSet<string>> { ["trend"] = ["i1"] };

        var trades = (await store.LoadSourceTradesPageAsync("job-1", onI1, 0, 10, null, null, CancellationToken.None))!;
        // Of the source's trades 1 (i1), 2 (i2) and 3 (i1), only the two on i1 are listed.
        Assert.Equal(["1", "3"], trades.Items.Select(item => item.Identity));
        // The equity counts the source's trade on i2 too: 1000 + 100 + 50 - 20.
        Assert.Equal(1_130m, trades.Items[1].Entry.AccountEquityAfter);
        // The net return divides trade 3's -20 by the equity before it: 1000 + 100 + 50 = 1150.
        Assert.Equal(-20m / 1_150m, trades.Items[1].Entry.NetReturn);

        var day4 = new DateTime(2024, 1, 4, 0, 0, 0, DateTimeKind.Utc);
        // The range from 4 January to 5 January takes in only trade 3, which enters on 4 January.
        var ranged = (await store.LoadSourceTradesPageAsync("job-1", onI1, 0, 10, day4, day4.AddDays(1), CancellationToken.None))!;
        Assert.Equal("3", Assert.Single(ranged.Items).Identity);

        // Order 1 filled 0 and order 2 filled 1, so the Filled filter leaves only order 2; the
        // status "open" is refused with ArgumentException, and an unknown job gives null.
        var filled = await store.LoadSourceOrdersPageAsync("job-1", onI1, "Filled", 0, 10, CancellationToken.None);
        Assert.Equal(2, Assert.Single(filled.Items).Value.Id);
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadSourceOrdersPageAsync("job-1", onI1, "open", 0, 10, CancellationToken.None));
        Assert.Null(await store.LoadSourceOrdersPageAsync("missing", onI1, 0, 10, CancellationToken.None));
    }
}
