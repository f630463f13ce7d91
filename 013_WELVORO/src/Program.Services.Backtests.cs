using WELVORO.Api.Services;

public partial class Program
{
    /// <summary>The backtest services: the algorithm factory over the plug-in loader's catalog.</summary>
    static partial void AddBacktestServices(IServiceCollection services)
    {
        services.AddSingleton<AlgorithmFactory>();
    }
}
