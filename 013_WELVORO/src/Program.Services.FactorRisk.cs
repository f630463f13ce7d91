using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddFactorRiskServices(IServiceCollection services)
    {
        services.AddSingleton<FactorRiskDataService>();
        services.AddSingleton<FactorRiskHoldingsDataService>();
        services.AddSingleton<FactorRiskSnapshotStore>();
        services.AddSingleton<FactorRiskBenchmarkService>();
        services.AddSingleton<IFactorRiskBenchmarkHoldingsProvider>(_ => new FactorRiskEdgarHoldingsProvider(new HttpClient()));
        services.AddSingleton<FactorRiskRunService>();
    }
}
