using Microsoft.Extensions.DependencyInjection.Extensions;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

public partial class Program
{
    // Coverage needs only the data folder; each optional service it is handed turns on one more feature.
    static partial void AddDataCapacityServices(IServiceCollection services)
    {
        services.AddSingleton(sp =>
        {
            var configuration = sp.GetRequiredService<WelvoroConfiguration>();
            return new DataCoverageService(configuration.DataFolder, configuration,
                sp.GetService<IBrokerCredentialService>(), sp.GetService<CTraderScheduleStore>(),
                sp.GetService<TradingCalendarService>(), sp.GetService<ILogger<DataCoverageService>>());
        });
        services.TryAddSingleton<JobRepository>();
        services.TryAddSingleton<BatchBacktestService>();
        services.AddSingleton<ExecutionCapacityService>();
        services.TryAddSingleton<BacktestEstimateService>();
    }
}
