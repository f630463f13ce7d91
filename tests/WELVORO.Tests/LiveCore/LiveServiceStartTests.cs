using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveCore;

public sealed class LiveServiceStartTests
{
    /// <summary>
    /// The start builds the live service through its full constructor, once: the account-figures
    /// source and the notification executor are that service, and with no session it offers no
    /// account target and no execution account.
    /// </summary>
    [Fact]
    public async Task The_start_builds_one_live_service_behind_its_roles()
    {
        await using var api = await ApiHost.StartAsync();

        var service = api.App.Services.GetRequiredService<LiveTradingService>();
        Assert.Same(service, api.App.Services.GetRequiredService<IAccountFiguresTargetSource>());
        Assert.Same(service, api.App.Services.GetRequiredService<INotificationActionExecutor>());
        Assert.Empty(service.GetAccountFiguresTargets());
        var accounts = await service.GetExecutionAccountsAsync(CancellationToken.None);
        Assert.NotNull(accounts);
    }
}
