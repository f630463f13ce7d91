using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class AccountFiguresTests
{
    /// <summary>The figures' account targets come from LiveTradingService, whose type initializer reads the hidden table Localization.Messages: the route stops there.</summary>
    [Fact]
    public async Task Account_figure_routes_stop_at_the_live_services_table()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/api/account-figures")).StatusCode);
    }

    /// <summary>
    /// The figures service's first pass classifies a target without a client, publishes its figures
    /// once with the time they changed, and keeps them as the latest.
    /// </summary>
    [Fact]
    public async Task The_figures_service_publishes_a_target_it_tracks()
    {
        var pushed = new TaskCompletionSource<AccountFiguresDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        var service = new AccountFiguresService(
            new Targets(new AccountFiguresTarget { AccountKey = "sim:1", PushedBalance = 100m, Positions = [Position(5m)] }),
            message => { pushed.TrySetResult(message.Account!); return Task.CompletedTask; },
            NullLogger<AccountFiguresService>.Instance);

        await service.StartAsync(CancellationToken.None);
        var figures = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await service.StopAsync(CancellationToken.None);

        Assert.Equal(105m, figures.Equity);
        Assert.NotNull(figures.UpdatedAtUtc);
        Assert.Same(figures, Assert.Single(service.GetFigures()));
    }

    private sealed class Targets(params AccountFiguresTarget[] targets) : IAccountFiguresTargetSource
    {
        public IReadOnlyList<AccountFiguresTarget> GetAccountFiguresTargets() => targets;
    }

    private static AccountOpenPosition Position(decimal? pnl) =>
        new(1, 7, "EURUSD", "BUY", 100000, 1.1m, null, pnl, null, null);

    /// <summary>
    /// Case-only duplicate keys keep the first account; equity is balance plus open profit, and one
    /// unvalued position makes both unknown rather than zero.
    /// </summary>
    [Fact]
    public async Task Figures_keep_unknown_apart_from_zero()
    {
        var store = new AccountFiguresStore(new Targets(
            new AccountFiguresTarget { AccountKey = "ctrader:7", PushedBalance = 1000m, Positions = [Position(25m), Position(-5m)] },
            new AccountFiguresTarget { AccountKey = "CTRADER:7", PushedBalance = 1m },
            new AccountFiguresTarget { AccountKey = "ctrader:8", PushedBalance = 500m, Positions = [Position(3m), Position(null)] },
            new AccountFiguresTarget { AccountKey = " " }));

        var figures = await store.RefreshAsync(CancellationToken.None);

        Assert.Equal(2, figures.Accounts.Count);
        var first = figures.Accounts[0];
        Assert.Equal(1000m, first.Balance);
        Assert.Equal(20m, first.OpenPnl);
        Assert.Equal(1020m, first.Equity);
        Assert.Equal(2, first.OpenPositions);
        Assert.Equal("loading", first.Today.Status);
        Assert.True(first.Week.StartUtc <= first.Today.StartUtc);
        var second = figures.Accounts[1];
        Assert.Null(second.OpenPnl);
        Assert.Null(second.Equity);
        Assert.Same(figures, store.GetFigures());
    }
}
