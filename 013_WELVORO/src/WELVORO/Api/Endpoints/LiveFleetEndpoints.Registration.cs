/*
 * Registers the singletons that the live-fleet endpoint handlers take as parameters, along with
 * three hosted background services; the config file path reaches only SystemInfoService.
 */
using WELVORO.Api.Services;

namespace WELVORO.Api.Endpoints;

public static partial class LiveFleetEndpoints
{
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddUiV2BackendServices(
        this Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        string configFilePath)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton(_ => new TradingAccountSettingsStore());
        services.AddSingleton<UserTradingConfirmation>();
        services.AddSingleton<IUserTradingConfirmation>(sp => new UserTradingConfirmation());

        services.AddSingleton(_ => new MassiveSettingsService());
        services.AddSingleton(_ => new AlpacaAccountCheckService());
        services.AddSingleton(_ => new SystemInfoService(configFilePath));
        services.AddSingleton(_ => new ConnectionsStatusService());
        // Hosted services are started in the order they are registered: the risk monitor first,
        // then positions, then the supervisor.
        services.AddHostedService<FleetRiskMonitorService>();

        services.AddHostedService<BrokerPositionsMonitorService>();
        services.AddHostedService<MonitoredAccountsSupervisorService>();
        return services;
    }
}
