using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddManualForwardServices(IServiceCollection services)
    {
        services.AddSingleton<ManualForwardConfigurationStore>();
        services.AddSingleton<ManualForwardHistoryStore>();
        services.AddSingleton<ManualForwardTestService>();
    }
}
