using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Tests.Api;
using WELVORO.Tests.PortfolioHandlers;
using Xunit;

namespace WELVORO.Tests.ChartTimeline;

/// <summary>
/// The candidate chart and economic calendar handlers (their routes are not named), called
/// as the program holds them with the services its start registers, and the timeline rules they rest on.
/// </summary>
public sealed class CandidateChartTests
{
    private static object? Call(string handler, params object?[] args)
    {
        try
        {
            return typeof(ResultSerializer).Assembly.GetType("Program")!
                .GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
            throw;
        }
    }

    private static BarDto Minute(DateTime time, decimal close) => new()
    {
        Symbol = "EURUSD", Timeframe = "1m", Timestamp = time, Open = close, High = close + 1m, Low = close - 1m, Close = close, Volume = 10,
    };

    // The seeded job's one source ("trend", opt-1/bt-1) holds ten minute bars, two of them before
    // the portfolio's start: the chart shows the eight inside the window, at five minutes; a Renko
    // chart without its brick is refused.
    [Fact]
    public async Task A_portfolio_candidates_chart_stops_at_the_venue_table_and_past_it_shows_the_source_bars_in_the_window()
    {
        await using var api = await ApiHost.StartAsync();
        var services = api.App.Services;
        var store = services.GetRequiredService<PortfolioOptimizationResultSerializer>();
        await PortfolioJobSeed.StoreAsync(store);
        var instrument = new PortfolioArtifactInstrumentDescriptor
        {
            InstrumentId = "i1", DataFeedId = "ctrader", DataResolution = "1m", MarketDataIdentity = "md-1",
            Instrument = WelvoroJsonSerializer.Deserialize<BacktestInstrumentRequest>("""{"symbol":"EURUSD","id":"i1","dataFeedId":"ctrader","executionAccountId":"acc-1","historicalAdjustmentMode":"None","dataResolution":"1m"}""")!,
            ExecutionAccount = WelvoroJsonSerializer.Deserialize<BacktestExecutionAccountRequest>("""{"id":"acc-1","brokerId":"ctrader","brokerAccountId":"555","accountCurrency":"USD"}""")!,
        };
        await store.SaveSourcesAsync(PortfolioJobSeed.JobId,
            [new PortfolioSourceArtifactSnapshot("trend", "SmaCross", "opt-1", "bt-1", "", 1_000m, null!,
                new PortfolioStrategyArtifactDescriptor("trend", "SmaCross", "opt-1", "bt-1", "", "USD", "i1", [instrument]), [], [])], CancellationToken.None);
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var backtests = Directory.CreateDirectory(Path.Combine(api.DataFolder, "optimization", "opt-1", "backtests"));
        await File.WriteAllTextAsync(Path.Combine(backtests.FullName, "bt-1.json"), WelvoroJsonSerializer.Serialize(new BacktestResultResponse
        {
            Id = "bt-1", Bars = Enumerable.Range(-2, 10).Select(minute => Minute(start.AddMinutes(minute), 100m + minute)).ToList(),
        }));

        Task<IResult> Chart(string? chartType) => (Task<IResult>)Call("GetPortfolioCandidateChartAsync", PortfolioJobSeed.JobId, PortfolioJobSeed.CandidateId,
            null, null, null, chartType, null, "5m", services.GetRequiredService<PortfolioOptimizationService>(), store,
            services.GetRequiredService<OptimizationResultSerializer>(), services.GetRequiredService<AlgorithmFactory>(),
            services.GetRequiredService<PluginAlgorithmLoader>(), services.GetRequiredService<CTraderScheduleStore>(),
            null, CancellationToken.None)!;

        // The start's indicator cache opens its folder under ProviderCatalog; the portfolio chart
        // computes no indicators, so it is called without one.
        Assert.Contains("ProviderCatalog", Assert.ThrowsAny<Exception>(() => services.GetRequiredService<PersistedChartIndicatorCache>()).StackTrace);

        // The candidate's instruments are keyed by Program.ComputeInstrumentHash, whose venue symbol
        // stands in the hidden table WELVORO.Core.Resources.StringTable: the run stops there.
        Assert.Contains("TradingVenueSymbolResolver", (await Assert.ThrowsAsync<NullReferenceException>(() => Chart(null))).StackTrace);

        // Past that stop the chart draws the source's bars inside the window at the timeline's resolution.
        var raw = store.LoadTimelineBacktest(PortfolioJobSeed.JobId, PortfolioJobSeed.CandidateId, null);
        var skipped = store.ReadChartProjectionSkip(PortfolioJobSeed.JobId, PortfolioJobSeed.CandidateId, null, true);
        var page = PortfolioOptimizationChartProjection.Project(raw, PortfolioOptimizationChartProjection.CountAfterChartTimeframeProjection(raw),
            PortfolioOptimizationChartProjection.TotalBeforeChartTimeframeProjection(raw, skipped), null, null, true);
        var timeline = new WelvoroChartTimeline([new WelvoroChartTimelineInstrument("k1", "i1", "EURUSD", "1m")], "5m");
        var chart = services.GetRequiredService<OptimizationResultSerializer>().BuildCandidateChart(page, timeline, OptimizationChartType.Parse(null), null);
        var context = new DefaultHttpContext { RequestServices = services };
        context.Response.Body = new MemoryStream();
        await ApiCacheHeaders.Ok(chart).ExecuteAsync(context);

        Assert.Equal((2, 10, 8), (skipped, page.SourceBarCount, chart.TotalCount));
        Assert.Equal([(100m, 104m), (105m, 107m)], chart.Bars.Select(bar => (bar.Open, bar.Close)));
        Assert.Equal("no-store", context.Response.Headers.CacheControl.ToString());
        Assert.Throws<ArgumentException>(() => services.GetRequiredService<OptimizationResultSerializer>()
            .BuildCandidateChart(page, timeline, OptimizationChartType.Parse("renko"), null));
    }

    // The query's provider sets are named by the hidden table Localization.Messages, so every
    // economic calendar query stops there, a reversed window as well.
    [Fact]
    public async Task The_economic_calendar_query_stops_at_the_message_table()
    {
        await using var api = await ApiHost.StartAsync();
        var configuration = api.App.Services.GetRequiredService<IOptions<WelvoroConfiguration>>();
        var now = DateTimeOffset.UtcNow;

        object? Query(DateTimeOffset? from, DateTimeOffset? to) => Call("GetEconomicCalendar", new PlatformEconomicCalendarCache(), configuration,
            from, to, "", null, null, null, null, null, null, null, null);

        Assert.Contains("Localization.Messages", Assert.Throws<NullReferenceException>(() => Query(null, null)).StackTrace);
        Assert.Contains("Localization.Messages", Assert.Throws<NullReferenceException>(() => Query(now, now.AddDays(-1))).StackTrace);
    }

    // A resolution finer than the data, an unreadable one or an instrument the timeline lacks is
    // refused; blank keeps the data's. A page is refused below skip 0 or outside take 1..5000.
    [Fact]
    public void The_timeline_refuses_a_finer_resolution_an_unknown_instrument_and_a_page_out_of_bounds()
    {
        var timeline = new WelvoroChartTimeline([new WelvoroChartTimelineInstrument("k1", "i1", "EURUSD", "5m")], null);

        Assert.Equal("5Minutes", WelvoroChartTimeframeProjection.ResolveForInstrument(null, timeline, null, "Resolution").Resolution);
        Assert.Equal("1Hours", WelvoroChartTimeframeProjection.ResolveForInstrument("1h", timeline, "k1", "Resolution").Resolution);
        Assert.Contains("finer", Assert.Throws<ArgumentException>(() => WelvoroChartTimeframeProjection.ResolveForInstrument("1m", timeline, "k1", "Resolution")).Message);
        Assert.Throws<ArgumentException>(() => WelvoroChartTimeframeProjection.ResolveForInstrument("soon", timeline, "k1", "Resolution"));
        Assert.Throws<ArgumentException>(() => WelvoroChartTimeframeProjection.ResolveForInstrument(null, timeline, "k2", "Resolution"));
        var backtest = new BacktestResultResponse { Bars = [] };
        Assert.Equal(5000, PortfolioOptimizationChartProjection.Project(backtest, 0, 0, null, null, true).Take);
        Assert.Throws<ArgumentOutOfRangeException>(() => PortfolioOptimizationChartProjection.Project(backtest, 0, 0, -1, null, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => PortfolioOptimizationChartProjection.Project(backtest, 0, 0, 0, 5001, true));
    }

    // The indicator point aligner: each bar takes the last point of its window (09:00 gets 09:03, 09:05
    // gets 09:07), a window without a point adds nothing, and a point after the cutoff is dropped.
    [Fact]
    public void Indicator_points_move_onto_the_last_point_of_their_bars_window_up_to_the_cutoff()
    {
        DateTime At(int minute) => new(2024, 1, 2, 9, minute, 0, DateTimeKind.Utc);
        List<ChartIndicatorPointDto> Points(params int[] minutes) => minutes.Select(minute => new ChartIndicatorPointDto { Timestamp = At(minute), Value = minute }).ToList();
        IReadOnlyList<(DateTime, DateTime, DateTime)> windows = [(At(0), At(0), At(5)), (At(5), At(5), At(10)), (At(10), At(10), At(15))];
        IReadOnlyList<ChartIndicatorSeriesDto> series = [new ChartIndicatorSeriesDto { Label = "sma", Points = Points(1, 3, 7, 12), Timestamps = new() { ["upper"] = Points(4) } }];

        var aligned = Assert.Single((IReadOnlyList<ChartIndicatorSeriesDto>)Call("AlignIndicatorPoints", series, windows, At(8))!);

        Assert.Equal([(At(0), 3m), (At(5), 7m)], aligned.Points.Select(point => (point.Timestamp, point.Value)));
        Assert.Equal((At(0), 4m), (aligned.Timestamps["upper"].Single().Timestamp, aligned.Timestamps["upper"].Single().Value));
    }
}
