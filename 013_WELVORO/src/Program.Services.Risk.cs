using WELVORO.Api.Services;

public partial class Program
{
    // The run queue is worked by the service itself, so it is also started with the host.
    static partial void AddRiskServices(IServiceCollection services)
    {
        services.AddSingleton<RiskRunService>();
        services.AddHostedService(sp => sp.GetRequiredService<RiskRunService>());
    }
}
