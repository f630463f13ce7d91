using WELVORO.Api.Services;

public partial class Program
{
    static partial void AddWorkerServices(IServiceCollection services)
    {
        services.AddSingleton<LocalExecutionWorkerRouter>();
        services.AddSingleton<RemoteWorkerClientFactory>();
    }
}
