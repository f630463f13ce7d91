using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

public partial class Program
{
    static partial void AddLiveServices(IServiceCollection services)
    {
        services.AddSingleton<BrokerCredentialService>(sp => new BrokerCredentialService(sp.GetRequiredService<WelvoroConfiguration>()));
        services.AddSingleton<IBrokerCredentialService>(sp => sp.GetRequiredService<BrokerCredentialService>());
        services.AddSingleton<LiveSettingsStore>();
        services.AddSingleton<InteractiveBrokersAuthStateStore>();
        services.AddSingleton<InteractiveBrokersGatewayAuthService>();
    }
}
