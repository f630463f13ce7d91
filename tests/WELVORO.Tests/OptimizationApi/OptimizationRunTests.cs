/*
 * Runs the single-algorithm optimizer against a test API host. One test drives the optimization
 * service's start path. The other enumerates a two-parameter grid and evaluates each candidate
 * through a hand-built run context. Bars come from a sixty-day series the test makes itself,
 * handed over by an in-memory loader. The assertions pin how far each path gets: the stack-trace
 * frames it fails in, the candidate order, and that per-candidate failures are stored on the
 * results, not thrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SynoVik.MovingAverageCrossover;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class OptimizationRunTests
{
    /// <summary>
    /// Every request window and every generated bar is measured from this UTC midnight.
    /// </summary>
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// DiscreteValues is read from JSON, so its entries are JsonElement values, as they would be
    /// after the request body is deserialized.
    /// </summary>
    private static ParameterRange Values(string name, string json) =>
        new() { Name = name, ParameterType = "int", DiscreteValues = System.Text.Json.JsonSerializer.Deserialize<List<object>>(json)! };

    /// <summary>
    /// Builds one SPY equity instrument on daily bars. It trades through the simulated account
    /// "main" with 100,000 USD of netting cash, over 60 days from Start, and optimizes the given
    /// ranges for total return.
    /// </summary>
    private static OptimizationRequest Request(params ParameterRange[] ranges)
    {
        var account = new BacktestExecutionAccountRequest(null!, null!, null!, null!, 0m, null!, null!, false, null, null!, false, null!, null!)
        {
            Id = "main", BrokerId = "simulation", BrokerAccountId = "sim-1", AccountCurrency = "USD", StartingCash = 100_000m, AccountingMode = "Netting",
            TotalMarginCalculationMode = "Sum", MarginLiquidationPolicy = "None"
        };
        // The instrument points at the account by ExecutionAccountId "main", and its commission
        // schedule is scoped to the same account. Request normalization can then resolve one from
        // the other.
        var instrument = new BacktestInstrumentRequest("SPY", null, null, "Equity", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            false, false, false, 1m, 1m, null, null, null, 0m, 0m, null, null, 0m, null, 0m, 0m, 0m, false, false, null, null, 0m,
            null, null, null, 1m, null, null, null, null) {
            Id = "spy", ExecutionAccountId = "main", DataFeedId = "usa", DataResolution = "1d",
            CommissionSchedule = new BacktestCommissionScheduleRequest("USD", "1", Start, null, "None", "UTC", "main", "ExecutionAccount", "Immediate", "None", 0m, "Order", [])
        };
        return new OptimizationRequest
        {
            Algorithm = "MovingAverageCrossover",
            Instruments = [instrument],
            ExecutionAccounts = [account],
            StartDate = Start,
            EndDate = Start.AddDays(60),
            Parameters = [.. ranges],
            TargetMetric = OptimizationTarget.TotalReturn,
        };
    }

    [Fact]
    public async Task TheStartsServiceKnowsNoJobOnAnEmptyDataFolderAndAStartStopsAtTheAlgorithmLookupsTable()
    {
        // A fresh host over an empty data folder, so the service starts with no jobs on record.
        await using var api = await ApiHost.StartAsync();
        var optimizations = api.App.Services.GetRequiredService<OptimizationService>();
        Assert.Null(optimizations.GetJob("opt-missing"));
        Assert.Empty(optimizations.GetAllJobs());

        // The request is normalized first: the algorithm factory's lookup reads the hidden
        // ProviderCatalog table, so no job is registered and the licence check is not reached.
        var stop = Record.Exception(() => optimizations.StartOptimization(Request(Values("FastPeriod", "[2,3]"))));
        // The test checks stack frames rather than an exception type, pinning the point where the
        // start stops.
        Assert.Contains("ProviderCatalog", stop!.StackTrace);
        Assert.Contains("AlgorithmFactory.ResolveEntry", stop.StackTrace);
        // The failed start leaves no job registered.
        Assert.Empty(optimizations.GetAllJobs());
    }

    [Fact]
    public async Task EachCandidateOfATwoParameterGridRunsAsOneBacktestAndTheRunStopsAtTheHiddenTables()
    {
        await using var api = await ApiHost.StartAsync();
        // FastPeriod [2,3] by SlowPeriod [5,6] gives a 2 × 2 grid of four candidates.
        var request = OptimizationRequestNormalizer.ValidateAndNormalize(Request(
            Values("FastPeriod", "[2,3]"),
            Values("SlowPeriod", "[5,6]")));
        // Ordinal, case-sensitive lookup by account id, used to turn the instrument into the
        // engine symbol the bars are keyed by.
        var accounts = request.ExecutionAccounts!.ToDictionary(account => account.Id, StringComparer.Ordinal);
        var symbol = BacktestRequestNormalizer.CreateEngineSymbol(request.Instruments[0], accounts);
        // 60 closes, one per day of the request: 120 falling to 101, then rising by 2 to 141, then
        // falling by 2 to 101. These two turns give a moving-average crossover something to trade.
        var closes = Enumerable.Range(0, 20).Select(i => 120m - i).Concat(Enumerable.Range(1, 20).Select(i => 101m + 2 * i)).Concat(Enumerable.Range(1, 20).Select(i => 141m - 2 * i));
        // Each bar opens and closes at its close, spans 1 above and 1 below it, and trades 1,000
        // shares.
        var bars = closes.Select((close, day) => new Bar(symbol, Start.AddDays(day), close, close + 1m, close - 1m, close, 1_000L, Timeframe.Daily, 0L, null, null)).ToList();
        var services = api.App.Services;
        // The factory builds the crossover algorithm straight from each candidate's parameter
        // dictionary, so a candidate's FastPeriod and SlowPeriod reach the backtest unchanged.
        var engine = new OptimizationEngine(
            api.DataFolder,
            services.GetRequiredService<ILoggerFactory>(),
            (_, parameters) => new MovingAverageCrossoverAlgorithm { FastPeriod = Convert.ToInt32(parameters["FastPeriod"]), SlowPeriod = Convert.ToInt32(parameters["SlowPeriod"]) },
            services.GetRequiredService<OptimizationResultSerializer>(),
            TimeSpan.FromMinutes(1),
            services.GetRequiredService<WelvoroConfiguration>(),
            services.GetRequiredService<NativeWorkloadProtectionService>(),
            services.GetRequiredService<SymbolPropertiesDatabase>(),
            services.GetRequiredService<TradingHoursDefinitionStore>());
        // Over the data folder, the candidates' shared loader stops at the bar reader's hidden folder table.
        var stop = await Record.ExceptionAsync(() => engine.RunAsync(request, string.Empty, CancellationToken.None));
        // This run goes through the data folder rather than the in-memory bars, and is expected to
        // fail while resolving the bar reader's folder.
        Assert.Contains("BinaryBarReader.GetAssetClassFolder", stop!.StackTrace);

        // Over bars handed in, each candidate is one backtest with its own parameters; the engine
        // settings stop at the hidden ProviderCatalog table (the slippage model's name), and each
        // failure is recorded on its candidate, not thrown, so no best is chosen.
        var session = Analytics.Series.BacktestSession.Create(request, api.DataFolder);
        // BestScore starts at double.MinValue so that any successful candidate's score would
        // replace it. DataLoader swaps the folder reader for the test's bars.
        var context = new OptimizationRunContext
        {
            Owner = engine, Request = request, Results = new OptimizationEngine.ResultBuffer(null), SyncRoot = new object(),
            BestScore = double.MinValue, ExecutionPlan = session, DataLoader = new BarLoader(bars),
        };
        // Candidates come out with FastPeriod as the outer loop and SlowPeriod as the inner one,
        // and each keeps its index in that order.
        var candidates = OptimizationEngine.EnumerateCombinations(request.Parameters).ToList();
        // Candidates are evaluated one at a time, in order, so the result buffer holds them in
        // grid order.
        for (var index = 0; index < candidates.Count; index++)
            await context.EvaluateCandidateAsync((candidates[index], index), CancellationToken.None);
        var results = context.Results.GetResults();
        var settings = Record.Exception(() => session.BuildEngineConfig(new MovingAverageCrossoverAlgorithm(), TimeSpan.FromHours(22), services.GetRequiredService<ILoggerFactory>()));

        // The result order shows the grid order: SlowPeriod varies fastest within each FastPeriod.
        Assert.Equal(["FastPeriod=2 SlowPeriod=5", "FastPeriod=2 SlowPeriod=6", "FastPeriod=3 SlowPeriod=5", "FastPeriod=3 SlowPeriod=6"],
            results.Select(result => string.Join(" ", result.Parameters.Select(pair => pair.Key + "=" + pair.Value))));
        Assert.All(results, result => Assert.False(result.Success));
        Assert.All(results, result => Assert.NotNull(result.Error));
        // Failed candidates still count as evaluated.
        Assert.Equal(4, context.EvaluatedCount);
        // Because no candidate succeeded, no best parameters were picked.
        Assert.Null(context.BestParameters);
        Assert.Contains("ProviderCatalog", settings!.StackTrace);
        Assert.Contains("BacktestService.BacktestRunState.CreateSymbolConfig", settings.StackTrace);
    }

    /// <summary>Hands the engine the bars a test made, as a loader hands over the bars it read.</summary>
    private sealed class BarLoader(IReadOnlyList<Bar> bars) : IDataLoader
    {
        public async IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The date range is half-open: a bar stamped exactly at endDate is left out.
            foreach (var bar in bars.Where(bar => bar.Timestamp >= startDate && bar.Timestamp < endDate))
                yield return bar;
            // Gives the async iterator an await, which an async method needs to compile without a
            // warning.
            await Task.CompletedTask;
        }

        public IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        /// <summary>
        /// Reports data on every date, so no candidate is skipped for a missing day.
        /// </summary>
        public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date) => true;
        /// <summary>
        /// The range runs from the first bar's timestamp to the last bar's end time.
        /// </summary>
        public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe) => (bars[0].Timestamp, bars[^1].EndTime);
    }
}
