using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Decides whether this process runs execution, plugins and catalogs itself or forwards them to
/// the local execution worker named by <c>Api:LocalExecutionWorkerName</c>, when
/// <c>Api:ForwardLocalExecutionToWorker</c> is on.
/// </summary>
public sealed partial class LocalExecutionWorkerRouter(WelvoroConfiguration configuration)
{
    /// <summary>The RunOn value of work that runs in this process.</summary>
    public const string LocalFrameworkName = "local";

    private ApiConfiguration Api => configuration.Api ?? new ApiConfiguration();

    private bool Forwarding => Api.ForwardLocalExecutionToWorker && !string.IsNullOrWhiteSpace(Api.LocalExecutionWorkerName);

    public string WorkerName => Api.LocalExecutionWorkerName?.Trim() ?? string.Empty;

    public bool ShouldProxyPlugins => Forwarding;

    public bool ShouldProxyCatalogs => Forwarding;

    /// <summary>True while this process only hosts the customer's services and execution runs on the worker.</summary>
    public bool HasCustomerServices => Forwarding;

    /// <summary>The answer to a request this process cannot serve while execution runs on the worker.</summary>
    public IResult UnsupportedRequestResult() =>
        Results.BadRequest(new ErrorResponse { Error = $"This request is not supported while local execution runs on worker '{WorkerName}'." });

    /// <summary>The target a request names, with a local or blank target sent to the worker while forwarding.</summary>
    private string? RouteTarget(string? runOn) =>
        Forwarding && (string.IsNullOrWhiteSpace(runOn) || string.Equals(runOn, LocalFrameworkName, StringComparison.OrdinalIgnoreCase))
            ? WorkerName
            : runOn;

    public LiveSessionStartRequest Route(LiveSessionStartRequest request)
    {
        request.RunOn = RouteTarget(request.RunOn);
        return request;
    }

    public LivePortfolioStartRequest Route(LivePortfolioStartRequest request)
    {
        request.RunOn = RouteTarget(request.RunOn);
        return request;
    }

    public BacktestRequest Route(BacktestRequest request)
    {
        request.RunOn = RouteTarget(request.RunOn);
        return request;
    }
}
