using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

public partial class Program
{
    static partial void AddWorkerServices(IServiceCollection services)
    {
        services.AddSingleton<LocalExecutionWorkerRouter>();
        services.AddSingleton<RemoteWorkerClientFactory>();
        services.AddSingleton<WorkerManagementService>();
        // Jobs handed to a remote worker: their envelopes under the results folder, polled until they end.
        // Its envelope store opens over a hidden table (RemoteJobDatabase), so it is not handed to the
        // batch optimizer as its optional IRemoteJobTracker: that would stop the batch service there
        // before its own start.
        services.AddSingleton(sp => new RemoteJobTracker(
            sp.GetRequiredService<RemoteWorkerClientFactory>(),
            sp.GetRequiredService<WebSocketHandler>(),
            sp.GetRequiredService<ResultSerializer>(),
            sp.GetRequiredService<OptimizationResultSerializer>(),
            sp.GetRequiredService<ILogger<RemoteJobTracker>>(),
            sp.GetRequiredService<WelvoroConfiguration>().GetResultsFolder(),
            startPolling: true));
        services.AddSingleton<WorkerTelemetryService>();
        // Workers the customer added are saved beside the connection file and read back at start.
        services.PostConfigure<WelvoroConfiguration>(configuration => WorkerManagementService.ApplyCustomerSavedWorkers(configuration));
    }
}
