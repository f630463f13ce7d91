using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    /// <summary>
    /// The optimization and walk-forward services that compile: the walk-forward results, one
    /// folder per job under the data folder's walkforward folder, with their leases under
    /// locks/walkforward.
    /// </summary>
    static partial void AddOptimizationServices(IServiceCollection services, WelvoroConfiguration configuration)
    {
        services.AddSingleton(sp => new WalkForwardResultSerializer(configuration.DataFolder!,
            sp.GetRequiredService<ILogger<WalkForwardResultSerializer>>()));
    }
}
