/*
 * Checks how finished optimization runs are saved, ranked, paged, filtered by trade count and read
 * back. It also checks how a candidate becomes a walk-forward request, and that the normalizers
 * refuse bad settings. Request builds one normalized optimization that the other tests and the
 * export tests reuse. Results are stored under an optimization folder keyed by run id, and the id
 * recorded inside must match the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class OptimizationResultStoreTests
{
    /// <summary>
    /// One USD account "main" and one instrument "spy" on that account, with Fast from 2 to 4 by 1.
    /// The positional nulls and zeros leave every other setting empty.
    /// </summary>
    internal static OptimizationRequest Request()
    {
        var account = new BacktestExecutionAccountRequest(null!, null!, null!, null!, 0m, null!, null!, false, null, null!, false, null!, null!)
        {
            Id = "main", AccountCurrency = "USD"
        };
        var instrument = new BacktestInstrumentRequest("SPY", null, null, "Equity", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            false, false, false, 1m, 1m, null, null, null, 0m, 0m, null, null, 0m, null, 0m, 0m, 0m, false, false, null, null, 0m,
            null, null, null, 1m, null, null, null, null) { Id = "spy", ExecutionAccountId = "main" };
        // The request goes through the normalizer, so tests get it in the form the API would use.
        return OptimizationRequestNormalizer.ValidateAndNormalize(new OptimizationRequest
        {
            Algorithm = "MovingAverageCrossover",
            Instruments = [instrument],
            ExecutionAccounts = [account],
            StartDate = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            EndDate = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc),
            Parameters = [new ParameterRange { Name = "Fast", Min = 2, Max = 4, Step = 1 }],
        });
    }

    /// <summary>
    /// A null metric marks a failed candidate with a reason. Trade counts feed the minimum-trade
    /// filter.
    /// </summary>
    private static OptimizationBacktestSummary Candidate(string id, int fast, double? metric, int trades) => new()
    {
        BacktestId = id,
        Parameters = new() { ["Fast"] = fast },
        Success = metric.HasValue,
        Error = metric.HasValue ? null : "no data",
        TargetMetricValue = metric,
        TotalTrades = trades,
    };

    [Fact]
    public async Task TheStartsStoreFindsNothingOnAnEmptyDataFolder()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<OptimizationResultSerializer>();
        // Missing runs give null for the summary and for a page. Top candidates throws
        // InvalidDataException instead.
        Assert.Null(await store.LoadOptimizationRunSummaryAsync("opt-missing"));
        Assert.Null(await store.LoadOptimizationCandidatePageAsync("opt-missing", 0, 100));
        Assert.Empty(store.GetSavedOptimizations(new HashSet<string>()));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadTopCandidatesAsync("opt-missing", 1, null));
        // An id that climbs out of the folder is refused with ArgumentException before anything is
        // read.
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadOptimizationRunSummaryAsync("../opt-escape"));
    }

    [Fact]
    public async Task AFinishedRunIsStoredRankedAndReadBackWithItsTradeRule()
    {
        var folder = Directory.CreateTempSubdirectory("opt-store-").FullName;
        try
        {
            var store = new OptimizationResultSerializer(folder, NullLogger<OptimizationResultSerializer>.Instance);
            var running = new OptimizationJob("opt-running", Request());
            running.Status = OptimizationJobStatus.Running;
            // A run that has not finished is never stored.
            await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveResultsAsync(running.Id, running));

            var job = new OptimizationJob("opt-done", Request());
            job.Summaries.AddRange([Candidate("c1", 2, 0.5, 3), Candidate("c2", 3, 1.5, 1), Candidate("c3", 4, null, 0)]);
            job.Status = OptimizationJobStatus.Completed;
            await store.SaveResultsAsync(job.Id, job);

            var summary = await store.LoadOptimizationRunSummaryAsync("opt-done");
            // c2 is best with 1.5. Two candidates succeeded and one failed, and the summary
            // carries no candidate results.
            Assert.Equal(("c2", 2, 1, 0), (summary!.BestBacktest!.BacktestId, summary.SuccessfulBacktests, summary.FailedBacktests, summary.Results.Count));
            var page = await store.LoadOptimizationCandidatePageAsync("opt-done", 1, 2);
            // Page 1 of size 2 holds only the third ranked candidate, c3. The total still counts
            // all three.
            Assert.Equal(("c3", 3), (Assert.Single(page!.Candidates).BacktestId, page.TotalCandidates));
            // One more than MaxCandidatePageSize is out of range.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.LoadOptimizationCandidatePageAsync("opt-done", 0, OptimizationResultSerializer.MaxCandidatePageSize + 1));

            // With a two-trade minimum the better candidate is skipped and counted.
            var top = await store.LoadTopCandidatesAsync("opt-done", 2, 2);
            // c2 has one trade and is skipped, c3 failed, and c1 with three trades is returned.
            // MostTrades reports the 3.
            Assert.Equal(("c1", 1, 3), (Assert.Single(top.Candidates).BacktestId, top.SkippedForTrades, top.MostTrades));
            Assert.Equal("opt-done", Assert.Single(store.GetSavedOptimizations(new HashSet<string>())).Id);
            // Ids in the passed set are left out of the saved list.
            Assert.Empty(store.GetSavedOptimizations(new HashSet<string> { "opt-done" }));

            // A result copied under another id is refused.
            Directory.Move(Path.Combine(folder, "optimization", "opt-done"), Path.Combine(folder, "optimization", "opt-copy"));
            await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadOptimizationRunSummaryAsync("opt-copy"));
        }
        finally
        {
            // The temporary folder is deleted even when an assertion fails.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void ACandidatesWalkForwardHoldsItsNonRangedParametersFixedAndABacktestWithoutParametersIsRefused()
    {
        var optimization = Request();
        // Slow is not one of the optimization's ranges, so the walk-forward keeps it fixed and
        // searches only Fast over the same dates.
        var executed = OptimizationRequestNormalizer.ToBacktestRequest(optimization, new Dictionary<string, object?> { ["Fast"] = 3, ["Slow"] = 20 });
        var requests = OptimizationResearchService.CandidateRequests("opt-1", "candidate-000001", optimization, executed);
        Assert.Equal(["Slow"], requests.WalkForward.FixedParameters.Keys);
        Assert.Equal("Fast", Assert.Single(requests.WalkForward.Parameters).Name);
        Assert.Equal((optimization.StartDate, optimization.EndDate), (requests.WalkForward.StartDate, requests.WalkForward.EndDate));

        // A backtest request built without parameters cannot be turned into candidate requests.
        var bare = new BacktestRequest(executed.Instruments, executed.StartDate, executed.EndDate, string.Empty);
        Assert.Throws<InvalidDataException>(() => OptimizationResearchService.CandidateRequests("opt-1", "candidate-000001", optimization, bare));
    }

    [Fact]
    public void TheNormalizersRefuseAMismatchedSearchAndTheSharedBacktestRulesAndKeepTheNormalizedFields()
    {
        var optimization = Request();
        // Switching this request to grid search is refused, and so is a parallelism of zero.
        Assert.Throws<ArgumentException>(() => OptimizationRequestNormalizer.ValidateAndNormalize(optimization with { Strategy = OptimizationStrategy.GridSearch }));
        Assert.Throws<ArgumentOutOfRangeException>(() => OptimizationRequestNormalizer.ValidateAndNormalize(optimization with { MaxDegreeOfParallelism = 0 }));
        // The primary instrument comes out as "spy", the only instrument.
        Assert.Equal("spy", optimization.PrimaryInstrumentId);

        var walkForward = new WalkForwardRequest
        {
            Algorithm = optimization.Algorithm,
            Instruments = optimization.Instruments,
            ExecutionAccounts = optimization.ExecutionAccounts!,
            StartDate = optimization.StartDate,
            EndDate = optimization.EndDate,
            Parameters = optimization.Parameters,
        };
        Assert.Equal("spy", WalkForwardRequestNormalizer.ValidateAndNormalize(walkForward).PrimaryInstrumentId);
        // The walk-forward goes through the single backtest's rules: an instrument on no account is refused.
        Assert.Throws<ArgumentException>(() => WalkForwardRequestNormalizer.ValidateAndNormalize(walkForward with { ExecutionAccounts = [] }));
        // An in-sample ratio of 1 is outside the accepted range.
        Assert.Throws<ArgumentOutOfRangeException>(() => WalkForwardRequestNormalizer.ValidateWindowSettings(walkForward with { InSampleRatio = 1 }));
    }
}
