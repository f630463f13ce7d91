/*
 * Writes one finished portfolio job through the serializer in three awaited steps under job-1: the
 * request, the candidate list and the strategy's source snapshot. The handler and route tests
 * assert on figures that come from here, so changing a number here changes what they expect: the
 * 10 000 starting cash, trend's 0.5 weight, the trades' profits and the orders' filled quantities.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Tests.PortfolioHandlers;

/// <summary>
/// A stored portfolio job as a finished run leaves it: its request, one candidate holding the
/// strategy "trend" on EURUSD (instrument i1, traded on account acc-1), and that strategy's
/// source with two trades on i1 and one on i2 and two orders on i1.
/// </summary>
internal static class PortfolioJobSeed
{
    public const string JobId = "job-1";
    public const string CandidateId = "c1";

    /// <summary>
    /// Must run before a test reads job-1, and it writes only through the serializer it is given.
    /// </summary>
    public static async Task StoreAsync(PortfolioOptimizationResultSerializer store)
    {
        // A StartingCash of 10 000, together with the candidate's 0.5 weight for trend, is what an
        // export turns into a session starting cash of 5 000.
        await store.SaveRequestAsync(JobId, new PortfolioOptimizationRequest
        {
            Strategies =
            [
                new StrategyOptimizationSpec
                {
                    StrategyId = "trend", StrategyType = "SmaCross", MinWeight = 0m, MaxWeight = 1m, ParameterRanges = [],
                    DataProfile = new StrategyDataProfile { Instruments = [], PrimaryInstrumentId = "i1" },
                    SizingProfile = new StrategySizingProfile()
                }
            ],
            StartDate = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            EndDate = new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc),
            StartingCash = 10_000m,
            PortfolioReportingCurrency = "USD",
            AggregationModel = "Weighted",
            Constraints = new PortfolioConstraintSet(),
            Fitness = new PortfolioFitnessDefinition { ReturnWeight = 1 },
            Search = new PortfolioSearchConfig()
        }, CancellationToken.None);
        // The decomposition and sensitivity tests read these figures: penalty drawdown 0.5, weight
        // 0.5 and fitness 1.5.
        await store.AppendCandidatesAsync(JobId, [new PortfolioCandidateResult
        {
            CandidateId = CandidateId,
            CandidateHash = "h1",
            FitnessScore = 1.5,
            ObjectiveComponents = new() { ["return"] = 2.0 },
            PenaltyComponents = new() { ["drawdown"] = 0.5 },
            StrategyWeights = new() { ["trend"] = 0.5 },
            StrategyParameters = new() { ["trend"] = new() { ["Fast"] = 5 } },
            Metrics = new PortfolioMetricsSummary(),
            ConstraintViolations = [],
            Robustness = new RobustnessSummary(),
            PortfolioEquity = new PortfolioEquitySeries { SamplingContract = "trade", Points = [] },
            PerStrategyMetrics = new() { ["trend"] = new StrategyMetricsSummary { StrategyId = "trend" } }
        }], CancellationToken.None);
        // The instrument and account are read from JSON through WelvoroJsonSerializer; they supply
        // the symbol EURUSD and the execution account acc-1.
        var instrument = new PortfolioArtifactInstrumentDescriptor
        {
            InstrumentId = "i1",
            DataFeedId = "ctrader",
            DataResolution = "m1",
            Instrument = WelvoroJsonSerializer.Deserialize<BacktestInstrumentRequest>("""{"symbol":"EURUSD","id":"i1","dataFeedId":"ctrader","executionAccountId":"acc-1"}""")!,
            ExecutionAccount = WelvoroJsonSerializer.Deserialize<BacktestExecutionAccountRequest>("""{"id":"acc-1","brokerId":"ctrader","brokerAccountId":"555","accountCurrency":"USD"}""")!,
            MarketDataIdentity = "md-1"
        };
        var descriptor = new PortfolioStrategyArtifactDescriptor("trend", "SmaCross", "opt-1", "bt-1", "", "USD", "i1", [instrument]);
        // The source starts from 1 000, and trade 2 on i2 falls between the two i1 trades, so the
        // ledger tests can show that its profit still moves the equity.
        await store.SaveSourcesAsync(JobId,
        [
            new PortfolioSourceArtifactSnapshot("trend", "SmaCross", "opt-1", "bt-1", "", 1_000m, null!, descriptor,
                [Trade(1, "i1", 2, 100m), Trade(2, "i2", 3, 50m), Trade(3, "i1", 4, -20m)],
                [Order(1, "i1", 0m), Order(2, "i1", 1m)])
        ], CancellationToken.None);
    }

    /// <summary>
    /// Every trade opens at midnight on the given January day and closes at noon, which is the 43
    /// 200 seconds given as its duration.
    /// </summary>
    private static TradeDto Trade(long id, string instrumentId, int day, decimal pnl) => new()
    {
        Id = id, InstrumentId = instrumentId, Direction = "Buy", Quantity = 2m,
        EntryTime = new DateTime(2024, 1, day, 0, 0, 0, DateTimeKind.Utc),
        ExitTime = new DateTime(2024, 1, day, 12, 0, 0, DateTimeKind.Utc),
        NetProfitReportingCurrency = pnl, DurationSeconds = 43_200
    };

    /// <summary>
    /// Each order is submitted on 2 January with its id as the second, so the orders' times follow
    /// their ids.
    /// </summary>
    private static BacktestOrderDto Order(long id, string instrumentId, decimal filled) => new()
    {
        Id = id, InstrumentId = instrumentId, FilledQuantity = filled,
        SubmittedTime = new DateTime(2024, 1, 2, 0, 0, (int)id, DateTimeKind.Utc)
    };
}
