/*
 * Drives the portfolio optimization service through a started host. It checks what an unknown job
 * answers and how a job fails when its strategy's source backtest is not stored. It also checks
 * that a request the validator refuses starts no job. The failing job is started, awaited to its
 * end and then read back both from the service and from the result store.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Portfolio5;

public class PortfolioOptimizationServiceTests
{
    /// <summary>
    /// A source backtest id is set only when a source optimization is named, so the default request
    /// has neither.
    /// </summary>
    private static PortfolioOptimizationRequest Request(string? sourceOptimizationId = null) => new()
    {
        Strategies =
        [
            new StrategyOptimizationSpec
            {
                // A single strategy with a weight from 0 to 1 and no parameter ranges.
                StrategyId = "trend",
                StrategyType = "SmaCross",
                MinWeight = 0m,
                MaxWeight = 1m,
                ParameterRanges = [],
                SourceOptimizationId = sourceOptimizationId,
                SourceBacktestId = sourceOptimizationId is null ? null : "bt-1"
            }
        ],
        StartDate = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        EndDate = new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc),
        StartingCash = 10_000m,
        PortfolioReportingCurrency = "USD",
        AggregationModel = "Weighted",
        Constraints = new PortfolioConstraintSet(),
        Fitness = new PortfolioFitnessDefinition { ReturnWeight = 1 },
        Search = new PortfolioSearchConfig { PopulationSize = 4, MaxGenerations = 2, MaxEvaluations = 6, EliteCount = 1, MaxDegreeOfParallelism = 1 }
    };

    [Fact]
    public async Task TheStartRegistersTheServiceAndAnUnknownJobHasNothingStored()
    {
        await using var host = await ApiHost.StartAsync();
        var service = host.App.Services.GetRequiredService<PortfolioOptimizationService>();

        // An unknown job answers null or false from every query, and cancelling it reports false.
        Assert.Null(service.GetJob("missing"));
        Assert.Null(await service.GetCandidatesPageAsync("missing", 0, 10, CancellationToken.None));
        Assert.Null(await service.GetResultSummaryAsync("missing", CancellationToken.None));
        Assert.False(await service.IsPersistenceQuarantinedAsync("missing", CancellationToken.None));
        Assert.False(service.CancelJob("missing"));
    }

    // The run loads each strategy's saved source backtest before the optimizer starts; a strategy
    // naming a source optimization that holds no such backtest fails the job, and the failure is stored.
    [Fact]
    public async Task AJobWhoseSourceBacktestIsNotStoredEndsFailedWithItsStatusStored()
    {
        await using var host = await ApiHost.StartAsync();
        var service = host.App.Services.GetRequiredService<PortfolioOptimizationService>();
        var store = host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>();

        var job = await service.StartOptimizationAsync(Request("opt-1"));
        // The limit comes out as 6, the MaxEvaluations value, not 4 × 2 = 8 from the population
        // size and generation count.
        Assert.Equal(6, job.EvaluationLimit);
        // The token's 30-second timeout bounds how long the test waits for the background run.
        await service.WaitForJobAsync(job.Id, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        Assert.Equal(PortfolioJobStatus.Failed, job.Status);
        Assert.Contains("has no saved source backtest", job.Error);
        // A job that has already failed cannot be asked to cancel.
        Assert.False(job.TryRequestCancellation());
        var stored = await store.LoadStatusAsync(job.Id, CancellationToken.None);
        Assert.Equal(PortfolioJobStatus.Failed, stored!.Status);
        // The request was stored along with the failed status.
        Assert.NotNull(await store.LoadRequestAsync(job.Id));
        // A known job with nothing appended answers an empty page rather than none.
        var page = await service.GetCandidatesPageAsync(job.Id, 0, 10, CancellationToken.None);
        Assert.Empty(page!.Candidates);
    }

    [Fact]
    public async Task ARequestTheOptimizerRefusesStartsNoJob()
    {
        await using var host = await ApiHost.StartAsync();
        var service = host.App.Services.GetRequiredService<PortfolioOptimizationService>();
        var request = Request();
        // No strategies, and no starting cash or constraints.
        var empty = new PortfolioOptimizationRequest
        {
            Strategies = [], StartDate = request.StartDate, EndDate = request.EndDate,
            PortfolioReportingCurrency = "USD", AggregationModel = "Weighted",
            Fitness = request.Fitness, Search = request.Search
        };

        // The validator's exception reaches the caller of the start, before any job exists.
        await Assert.ThrowsAsync<PortfolioRequestValidationException>(() => service.StartOptimizationAsync(empty));
    }
}
