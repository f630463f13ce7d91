using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveOut;

/// <summary>The live service's calls that the fleet, the factor-risk holdings, the alerts and the portfolio start make on it.</summary>
public sealed class LiveCallersTests
{
    [Fact]
    public async Task FleetRisk_FromTheStart_SavesABudgetAndEvaluatesItWithTheMonitorRunning()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<LiveTradingService>();
        Assert.Contains(api.App.Services.GetServices<IHostedService>(), hosted => hosted is FleetRiskMonitorService);

        var refused = await Assert.ThrowsAsync<LiveFleetRequestException>(() => service.SaveFleetRiskLimitsAsync(new FleetRiskLimitsDto { AccountKey = "no account" }, default));
        Assert.Equal(400, refused.StatusCode);

        await service.SaveFleetRiskLimitsAsync(new FleetRiskLimitsDto { AccountKey = "ctrader:live:42", Enabled = true, MaxOpenPositions = 3 }, default);
        var evaluation = Assert.Single(await service.EvaluateFleetRiskAsync(false, default));
        Assert.Equal("ctrader:live:42", evaluation.AccountKey);
        Assert.Equal(0, evaluation.Metrics.OpenPositions);
        Assert.Empty(evaluation.Breaches);
        Assert.Empty(await service.EvaluateFleetRiskAsync(false, default, "ctrader:live:7"));
        Assert.True(File.Exists(Path.Combine(api.DataFolder, "fleet-risk", "limits.json")));
    }

    [Fact]
    public void FleetRiskBreaches_AreTheSetLimitsThatTheFiguresExceed()
    {
        var limits = new FleetRiskLimitsDto { Enabled = true, DailyLossLimit = 100m, MaxOpenPositions = 2, MaxUsedMargin = 50m };
        var breached = LiveTradingService.FindFleetRiskBreaches(limits, new FleetRiskMetrics { DailyLoss = 150m, OpenPositions = 3, UsedMargin = null });
        var within = LiveTradingService.FindFleetRiskBreaches(limits, new FleetRiskMetrics { DailyLoss = 100m, OpenPositions = 2, GrossExposureLots = 1000m });

        // The margin is unmeasured and the exposure has no limit, so neither counts.
        Assert.Equal(2, breached.Count);
        Assert.Contains(breached, breach => breach.StartsWith("daily loss"));
        Assert.Empty(within);
    }

    [Fact]
    public async Task SessionCalls_OnAnUnknownSession_AnswerNothingAndKeysResolveToTheirConnection()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<LiveTradingService>();

        Assert.False(await service.ResetSessionSimulationStateAsync("missing", default));
        Assert.Null(service.ResolveOrderFlowHistoryTarget("missing"));
        Assert.Null(await service.TriggerSessionActionAsync("missing", new LiveSessionActionRequest { ActionId = "close" }));

        var paper = service.ResolveConnectionOptions("ctrader:paper:1234");
        Assert.Equal("ctrader", paper.ProviderId);
        Assert.True(paper.IsDemo);
        Assert.Equal(1234, paper.AccountId);
        Assert.Throws<ArgumentException>(() => service.ResolveConnectionOptions(" "));
        Assert.Throws<ArgumentException>(() => service.ResolveConnectionOptions("no-such-venue"));

    }

    [Fact]
    public async Task PortfolioStart_NeedsTheProfessionalTierOnlyForARealBrokerAccount()
    {
        LiveSessionStartRequest Session(string broker, bool demo) => new() { BrokerId = broker, IsDemo = demo, AccountId = 1 };

        Assert.False(await LiveTradingService.PortfolioStartRequiresProfessionalAccessAsync(
            new LivePortfolioStartRequest { Sessions = [Session(TradingVenueIds.CTrader, true), Session(TradingVenueIds.Simulation, false)] }, default));
        Assert.True(await LiveTradingService.PortfolioStartRequiresProfessionalAccessAsync(
            new LivePortfolioStartRequest { Sessions = [Session(TradingVenueIds.CTrader, true), Session(TradingVenueIds.CTrader, false)] }, default));
    }
}
