using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    static partial void AddWorkerServices(IServiceCollection services)
    {
        services.AddSingleton<LocalExecutionWorkerRouter>();
        services.AddSingleton<RemoteWorkerClientFactory>();
        services.AddSingleton<WorkerManagementService>();
        // Workers the customer added are saved beside the connection file and read back at start.
        services.PostConfigure<WelvoroConfiguration>(configuration => WorkerManagementService.ApplyCustomerSavedWorkers(configuration));
    }
}
