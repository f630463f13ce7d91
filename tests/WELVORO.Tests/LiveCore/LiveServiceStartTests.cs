using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Notifications;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveCore;

public sealed class LiveServiceStartTests
{
    /// <summary>
    /// The start runs without building the live service: its type initializer reads the hidden
    /// table Localization.Messages, so the hosted services that would build it are not started,
    /// and its first use, under each of its roles, stops there.
    /// </summary>
    [Fact]
    public async Task The_start_runs_and_the_live_service_stops_at_its_table()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.DoesNotContain(api.App.Services.GetServices<IHostedService>(), hosted => hosted is FleetRiskMonitorService or MonitoredAccountsSupervisorService);
        Assert.Throws<TypeInitializationException>(() => api.App.Services.GetRequiredService<INotificationActionExecutor>());
    }
}
