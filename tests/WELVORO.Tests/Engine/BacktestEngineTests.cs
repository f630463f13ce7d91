/*
 * Runs the backtest engine over sixty generated daily bars of one symbol and checks what the run
 * leaves behind: filled orders, the closed trade, the equity curve and scheduled-task counts. An
 * in-memory loader hands the engine the bars, and a shared config supplies one netting simulation
 * account and one daily symbol. Several runs end with an exception, so those tests record it and
 * check its stack trace alongside the state the engine built before it. The crossover tests use a
 * 3-bar fast and a 6-bar slow mean, so the fall, rise and fall of the closes give one cross up and
 * one cross down.
 */
using System.Runtime.CompilerServices;
using SynoVik.MovingAverageCrossover;
using WELVORO.Algorithms;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using Xunit;

namespace WELVORO.Tests.Engine;

public class BacktestEngineTests
{
    private static readonly Symbol Spy = new("SPY", AssetClass.Equity, Market.USA);
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Daily bars whose close falls for 20 days, rises for 20 and falls for 20.</summary>
    private static List<Bar> FallRiseFall()
    {
        // Closes run from 120 down to 101 on days 0–19, from 103 up to 141 in steps of 2 on days
        // 20–39, then from 139 down to 101 in steps of 2 on days 40–59.
        var closes = Enumerable.Range(0, 20).Select(i => 120m - i)
            .Concat(Enumerable.Range(1, 20).Select(i => 101m + 2 * i))
            .Concat(Enumerable.Range(1, 20).Select(i => 141m - 2 * i));
        // Open equals close, and high and low sit one above and below it, so a fill at a bar's
        // open happens at that day's close price, e.g. day 23 at 109.
        return closes.Select((close, day) => new Bar(Spy, Start.AddDays(day), close, close + 1m, close - 1m, close, 1_000L, Timeframe.Daily, 0L, null, null)).ToList();
    }

    /// <summary>
    /// EndDate is sixty days after Start, so with the loader's exclusive end every bar through day
    /// 59 is delivered. The 100,000 starting cash is the base for the 100,024 final equity checked
    /// below.
    /// </summary>
    internal static BacktestConfig Config(EquityCurveRetentionMode retention = EquityCurveRetentionMode.Full) => new(AlgorithmDispatchMode.SequentialOnBar)
    {
        EquityCurveRetention = retention,
        StartDate = Start,
        EndDate = Start.AddDays(60),
        PrimaryInstrumentId = "spy",
        ExecutionAccounts =
        [
            new ExecutionAccountConfig
            {
                Id = "main", BrokerId = "simulation", BrokerAccountId = "sim-1", AccountCurrency = "USD",
                StartingCash = 100_000m, AccountingMode = PositionAccountingMode.Netting,
                TotalMarginCalculationMode = TotalMarginCalculationMode.Sum, EnforceMargin = false,
                MarginLiquidationPolicy = MarginLiquidationPolicy.None, EnableSwaps = false
            }
        ],
        Symbols =
        [
            new SymbolConfig
            {
                Symbol = Spy, ExecutionAccountId = "main", InstrumentId = "spy", ProfitCurrency = "USD",
                DataResolution = Timeframe.Daily, SourceResolution = Timeframe.Daily, MinimumQuantity = 1m, QuantityStep = 1m
            }
        ]
    };

    /// <summary>Hands the engine the bars a test made, as a loader hands over the bars it read.</summary>
    private sealed class BarLoader(IReadOnlyList<Bar> bars) : IDataLoader
    {
        public async IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Keeps only bars of the requested symbol whose timestamps fall in the half-open range
            // from start to end.
            foreach (var bar in bars.Where(bar => bar.Symbol == symbol && bar.Timestamp >= startDate && bar.Timestamp < endDate))
                yield return bar;
            await Task.CompletedTask;
        }

        public IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool HasData(Symbol symbol, Timeframe timeframe, DateTime date) => true;
        /// <summary>
        /// Reads the first and last bar, so it expects a non-empty list.
        /// </summary>
        public (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe) => (bars[0].Timestamp, bars[^1].EndTime);
    }

    [Fact]
    public async Task CrossoverBuysOnTheCrossAboveAndSellsOnTheCrossBelowThenStopsAtTheAccountingTable()
    {
        var engine = new BacktestEngine(new BarLoader(FallRiseFall()), new EventBus());
        var algorithm = new MovingAverageCrossoverAlgorithm { FastPeriod = 3, SlowPeriod = 6 };

        var error = await Record.ExceptionAsync(() => engine.RunAsync(algorithm, Config()));

        // The buy is signalled at the close of Jan 23, the first close whose 3-day mean is above
        // the 6-day mean, and fills at the next open; the sell follows the turn down.
        var fills = engine.Orders.AllOrders.Where(order => order.Status == OrderStatus.Filled).ToList();
        Assert.Equal([OrderDirection.Buy, OrderDirection.Sell], fills.Select(order => order.Direction));
        // Day 23's open is 109, the close of 101 + 2·4.
        Assert.Equal((Start.AddDays(23), 109m), (fills[0].FilledTime!.Value, fills[0].FillPrice!.Value));
        // Day 43's open is 133, the close of 141 − 2·4.
        Assert.Equal((Start.AddDays(43), 133m), (fills[1].FilledTime!.Value, fills[1].FillPrice!.Value));
        var trade = Assert.Single(engine.Orders.AllTrades);
        // 24 is 133 minus 109, the price move of one unit between the two fills.
        Assert.Equal(24m, trade.GrossProfit);
        // Starting cash of 100,000 plus the 24 gross profit of the one trade.
        Assert.Equal(100_024m, engine.Equity.Points[^1].Equity);
        // The result's final portfolio observation needs NativePortfolioAccountObservation, whose
        // constructor reads the hidden FormatTokens table.
        Assert.Contains("NativePortfolioAccountObservation", error!.StackTrace);
    }

    [Fact]
    public async Task DailyExtremaRetentionKeepsTheStartingPointOnce()
    {
        var engine = new BacktestEngine(new BarLoader(FallRiseFall()), new EventBus());

        // The run's exception is discarded here; only the equity points recorded before it are
        // checked.
        await Record.ExceptionAsync(() => engine.RunAsync(new MovingAverageCrossoverAlgorithm { FastPeriod = 3, SlowPeriod = 6 }, Config(EquityCurveRetentionMode.DailyExtrema)));

        var points = engine.Equity.Points;
        Assert.Equal(Start, points[0].Timestamp);
        // Equal counts mean no timestamp, the starting one included, appears twice.
        Assert.Equal(points.Count, points.Select(point => point.Timestamp).Distinct().Count());
    }

    [Fact]
    public async Task WithTheFileLoaderTheRunStopsAtTheDataPathsHiddenTable()
    {
        // The API joins the engine with the file loader, whose asset-class folder names come from
        // the hidden App.Text string table.
        var engine = new BacktestEngine(new FileDataLoader(Path.GetTempPath()), new EventBus());

        // Uses a temp folder as the data root with the same config; the assertions check where the
        // failure arises, not its type.
        var error = await Record.ExceptionAsync(() => engine.RunAsync(new MovingAverageCrossoverAlgorithm { FastPeriod = 3, SlowPeriod = 6 }, Config()));

        Assert.Contains("App.Text.StringTable", error!.StackTrace);
        Assert.Contains("FetchInitialTradeableSymbolDataAsync", error.StackTrace);
    }

    /// <summary>Schedules a daily task that, on its first day, cancels itself and schedules another.</summary>
    private sealed class ReschedulingAlgorithm : AlgorithmBase
    {
        /// <summary>
        /// Public counters that the test reads after the run.
        /// </summary>
        public int SecondRuns;
        public int ThirdRuns;

        protected override void OnInit()
        {
            // Each task is scheduled with a zero offset and, going by the counts asserted, fires
            // once per daily bar while it stays scheduled.
            Engine.Schedule("first", TimeSpan.Zero, () =>
            {
                // The task removes itself while the day is being dispatched, so it runs only once.
                Engine.Unschedule("first");
                Engine.Schedule("second", TimeSpan.Zero, () => SecondRuns++);
            });
            Engine.Schedule("third", TimeSpan.Zero, () => ThirdRuns++);
        }
    }

    [Fact]
    public async Task AScheduledTaskMayScheduleAndUnscheduleWhileTheDayIsDispatched()
    {
        var engine = new BacktestEngine(new BarLoader(FallRiseFall()), new EventBus());
        var algorithm = new ReschedulingAlgorithm();

        var error = await Record.ExceptionAsync(() => engine.RunAsync(algorithm, Config()));

        // The task after the changing one still fires on the first day, and the new task from the
        // next day on; the run again stops at the accounting table.
        Assert.Contains("NativePortfolioAccountObservation", error!.StackTrace);
        // Sixty bars give the third task sixty runs; the second, added during day 0, runs on days
        // 1 through 59, 59 times.
        Assert.Equal((59, 60), (algorithm.SecondRuns, algorithm.ThirdRuns));
    }

    /// <summary>
    /// The first case has a fast period below one, the second a fast period equal to the slow one.
    /// </summary>
    [Theory]
    [InlineData(0, 5)]
    [InlineData(5, 5)]
    public async Task CrossoverRefusesAFastPeriodBelowOneOrNotShorterThanTheSlow(int fast, int slow)
    {
        var engine = new BacktestEngine(new BarLoader(FallRiseFall()), new EventBus());

        await Assert.ThrowsAsync<ArgumentException>(() => engine.RunAsync(new MovingAverageCrossoverAlgorithm { FastPeriod = fast, SlowPeriod = slow }, Config()));
        // No order exists, so the periods are refused before any order is placed.
        Assert.Empty(engine.Orders.AllOrders);
    }
}
