using WELVORO.Api.Security;
using WELVORO.Api.Services;

public partial class Program
{
    // The live-trading services around LiveTradingService: the licence refresh, the
    // Professional-tier gate, the relay settings and the stores of the live accounts.
    static partial void AddLiveAccountServices(IServiceCollection services)
    {
        services.AddSingleton<IProfessionalTierGate, NativeProfessionalTierGate>();
        services.AddSingleton<RelaySettingsStore>();
        services.AddSingleton<RelayMonitorRestService>();
        services.AddSingleton<LocalBrokerRelayHostService>();
        services.AddHostedService(sp => sp.GetRequiredService<LocalBrokerRelayHostService>());
        services.AddSingleton<LiveTradeAuditStore>();
        services.AddSingleton<MonitoredBrokerAccountsStore>();
        services.AddSingleton<WELVORO.CTrader.Configuration.CTraderLinkedIdentityStore>();
        services.AddSingleton<NativeExecutionBoundaryService>();
        services.AddSingleton<LiveBrokerAccountCatalogService>();
        services.AddSingleton<AccountFiguresStore>();
        services.AddSingleton<CqgCredentialStore>();
        services.AddSingleton<CqgCredentialService>();
        services.AddSingleton<ICqgSettingsProvider, CqgSettingsProvider>();
        // Its routes stay unmapped: mapping them names each route from the hidden table StrCEc.
        services.AddSingleton<CTraderSignInService>();
        // NativeLicenseRefreshService is not hosted: its first status query reads the licensing
        // client's StringTable when licensing is on, and its failure would stop the start.
    }
}
