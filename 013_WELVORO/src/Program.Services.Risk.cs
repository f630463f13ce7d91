using Microsoft.Extensions.DependencyInjection.Extensions;
using WELVORO.Api.Services;

public partial class Program
{
    // The run queue is worked by the service itself, so it is also started with the host. The
    // factor and liquidity analyses it runs read their data through the factor-risk data services,
    // which the factor-risk hook registers too.
    static partial void AddRiskServices(IServiceCollection services)
    {
        services.TryAddSingleton<FactorRiskDataService>();
        services.TryAddSingleton<FactorRiskHoldingsDataService>();
        services.TryAddSingleton<FactorRiskSectorClassificationService>();
        services.AddSingleton<FactorRiskAnalysisService>();
        services.AddSingleton<LiquidityRiskDataService>();
        services.AddSingleton<LiquidityRiskAnalysisService>();
        services.AddSingleton<RiskRunService>();
        services.AddHostedService(sp => sp.GetRequiredService<RiskRunService>());
    }
}
