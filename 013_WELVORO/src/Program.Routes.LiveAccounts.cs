/*
 * Maps live account routes onto the application: three inline routes that each await their service
 * and wrap the result in 200 OK, followed by several endpoint groups. Services are injected per
 * request, and the request's cancellation token is passed through.
 */
using WELVORO.Api.Endpoints;
using WELVORO.Api.Services;

public partial class Program
{
    // The native execution boundary's status and start and the cTrader account catalog.
    static partial void MapLiveAccountHandlers(WebApplication app)
    {
        app.MapGet("/api/native/execution-boundary/status", async (NativeExecutionBoundaryService boundaryService, CancellationToken cancellationToken) =>
            Results.Ok(await boundaryService.GetStatusAsync(cancellationToken)));
        app.MapPost("/api/native/execution-boundary/start", async (NativeExecutionBoundaryService boundaryService, CancellationToken cancellationToken) =>
            Results.Ok(await boundaryService.StartAsync(cancellationToken)));
        app.MapGet("/api/live/broker-accounts/ctrader", async (LiveBrokerAccountCatalogService service, CancellationToken cancellationToken) =>
            Results.Ok(await service.GetCTraderAccountsAsync(cancellationToken)));
        app.MapAccountFiguresEndpoints();
        // Runs once at mapping time, before the Rithmic endpoints are added. GetRequiredService
        // throws if the configuration is not registered.
        RithmicApiService.Configure(app.Services.GetRequiredService<WELVORO.Core.Configuration.WelvoroConfiguration>());
        app.MapRithmicEndpoints();
        app.MapCqgEndpoints();
        // The argument is a lambda that always returns true.
        app.MapCTraderIdentityEndpoints(() => true);
        app.MapRelayMonitorRestEndpoints();
    }
}
