using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The optimization and walk-forward services that compile: the optimization and walk-forward
    /// results, one folder per job under the data folder's optimization and walkforward folders,
    /// the walk-forward leases under locks/walkforward.
    /// </summary>
    static partial void AddOptimizationServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton(sp => new WalkForwardResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<WalkForwardResultSerializer>>()));
        services.AddSingleton(sp => new OptimizationResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<OptimizationResultSerializer>>()));
        // The cTrader comparisons: one folder each under ctrader_comparison_cache beside the program.
        services.AddSingleton<CTraderComparisonService>();
    }
}
