/*
 * Registers the live-trading singletons: broker credentials, the live settings and sign-in stores,
 * the broker client factories, LiveTradingService and the fleet's status services. Several
 * interfaces forward to a concrete singleton, so both names give one shared instance.
 * LiveTradingService is built on first resolution from services the other hooks register
 * (algorithm factory, plug-in loader, remote workers, audit store, workload protection, trading
 * hours), so all of them must be in the collection by then. The TryAdd calls keep any earlier
 * registration of the same type.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using WELVORO.Api.Services;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Core.Services;

public partial class Program
{
    static partial void AddLiveServices(IServiceCollection services)
    {
        services.AddSingleton<BrokerCredentialService>(sp => new BrokerCredentialService(sp.GetRequiredService<WelvoroConfiguration>()));
        // Forwards to the concrete registration above, so code asking for the interface and code
        // asking for the class share one credential service.
        services.AddSingleton<IBrokerCredentialService>(sp => sp.GetRequiredService<BrokerCredentialService>());
        services.AddSingleton<LiveSettingsStore>();
        services.AddSingleton<CTraderScheduleStore>();
        services.AddSingleton<InteractiveBrokersAuthStateStore>();
        services.AddSingleton<InteractiveBrokersGatewayAuthService>();
        // The session handlers route a request to its worker first; the workers' hook registers
        // the same router.
        services.TryAddSingleton<LocalExecutionWorkerRouter>();
        // TryAdd leaves an earlier registration of this service in place.
        services.TryAddSingleton<WELVORO.CTrader.Services.CTraderSecurityMasterRefreshService>();
        services.AddSingleton<CTraderAccountDataServiceFactory>();
        services.AddSingleton<VenueAwareLiveBrokerClientFactory>();
        // With no LiveBrokerRelay section a default settings object is used; with no BrokerManager
        // section the WebSocket path is null.
        services.AddSingleton(sp => new BrokerRelayLiveBrokerClientFactory(
            sp.GetRequiredService<WelvoroConfiguration>().LiveBrokerRelay ?? new(),
            sp.GetRequiredService<WelvoroConfiguration>().BrokerManager?.WebSocketPath));
        // This is the factory that FuturesContractClientCache and LiveTradingService resolve
        // through the interface.
        services.AddSingleton<WELVORO.Core.LiveBroker.ILiveBrokerClientFactory, RelayAwareLiveBrokerClientFactory>();
        // Every GetRequiredService here throws on first resolution if its service is unregistered;
        // the two GetService arguments (the cTrader connection registry and the trading
        // confirmation) are passed as null instead.
        services.AddSingleton(sp => new LiveTradingService(
            sp.GetRequiredService<WelvoroConfiguration>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<ILogger<LiveTradingService>>(),
            sp.GetRequiredService<AlgorithmFactory>(),
            sp.GetRequiredService<PluginAlgorithmLoader>(),
            sp.GetRequiredService<WELVORO.Core.LiveBroker.ILiveBrokerClientFactory>(),
            sp.GetRequiredService<RemoteWorkerClientFactory>(),
            sp.GetRequiredService<WebSocketHandler>(),
            sp.GetRequiredService<SymbolPropertiesDatabase>(),
            sp.GetRequiredService<WELVORO.CTrader.Services.CTraderSecurityMasterRefreshService>(),
            sp.GetRequiredService<CTraderScheduleStore>(),
            sp.GetRequiredService<LiveTradeAuditStore>(),
            sp.GetRequiredService<InteractiveBrokersGatewayAuthService>(),
            sp.GetRequiredService<NativeWorkloadProtectionService>(),
            sp.GetRequiredService<TradingHoursDefinitionStore>(),
            // LiveSettingsStore's type initializer reads Resources.ProviderCatalog, so the service
            // takes no settings store until that table is readable.
            null,
            sp.GetRequiredService<INotificationPublisher>(),
            sp.GetService<WELVORO.CTrader.Api.CTraderConnectionRegistry>(),
            sp.GetRequiredService<WELVORO.CTrader.Configuration.CTraderLinkedIdentityStore>(),
            sp.GetRequiredService<IBrokerCredentialService>(),
            sp.GetService<IUserTradingConfirmation>()));
        // Both interfaces forward to the LiveTradingService singleton, so resolving either one
        // builds it with all its dependencies.
        services.AddSingleton<IAccountFiguresTargetSource>(sp => sp.GetRequiredService<LiveTradingService>());
        services.AddSingleton<INotificationActionExecutor>(sp => sp.GetRequiredService<LiveTradingService>());
        // The fleet's services, as LiveFleetEndpoints.AddUiV2BackendServices adds them.
        services.AddSingleton(_ => new TradingAccountSettingsStore());
        services.AddSingleton<UserTradingConfirmation>();
        services.AddSingleton<IUserTradingConfirmation>(sp => new UserTradingConfirmation());
        services.TryAddSingleton<SystemInfoService>();
        // These TryAdd calls keep an earlier registration of the same service type in place.
        services.TryAddSingleton(sp => new ConnectionsStatusService(sp.GetRequiredService<WelvoroConfiguration>()));
        services.TryAddSingleton(sp => new MassiveSettingsService(sp.GetRequiredService<WelvoroConfiguration>()));
        services.TryAddSingleton<AlpacaAccountCheckService>();
        // The fleet-risk monitor, the monitored-accounts supervisor and the account figures service
        // (AccountFiguresService, whose targets are the live service's) stay unregistered: starting
        // them builds LiveTradingService, whose type initializer reads the hidden table
        // Localization.Messages (LiveTradingService.StaticConstructor.cs:179), so the API's start would stop there.
    }
}
