using Microsoft.Extensions.DependencyInjection.Extensions;
using WELVORO.Api.Services;

public partial class Program
{
    // The run queue is worked by the service itself, as a hosted service. The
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
        // Its run queue is not started with the host: the factor and liquidity analyses build
        // LiveTradingService (FactorRiskHoldingsDataService), whose type initializer reads the hidden
        // table Localization.Messages (LiveTradingService.StaticConstructor.cs:179), so the start would stop there.
    }
}
