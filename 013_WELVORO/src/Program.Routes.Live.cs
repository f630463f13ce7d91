using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Services;

public partial class Program
{
    // The broker credential group, the Interactive Brokers gateway session routes as the other
    // versions' starts name them, and the live session preflight (the one session route that the
    // code names in plain text; the others' paths are Localization.Messages entries).
    static partial void MapLiveHandlers(WebApplication app)
    {
        app.MapBrokerCredentialEndpoints();
        WELVORO.Api.Program.Services = app.Services;
        app.MapPost("/api/live/preflight", PreflightLiveSessionAsync);
        // The fleet: trading-account settings, fleet risk, flatten and kill switch, the session
        // overview and controls, monitored broker accounts and the release routes.
        app.MapLiveFleetEndpoints();
        app.MapLiveAuditReportEndpoints();
        app.MapWelvoroLiveSavedSettingsEndpoints();

        app.MapPost("/api/live/interactive-brokers/auth/status", async (InteractiveBrokersGatewayAuthService service, InteractiveBrokersAuthRequest request, CancellationToken cancellationToken) =>
        {
            try
            {
                return Results.Ok(await service.GetStatusAsync(request, cancellationToken));
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new ErrorResponse { Error = ex.Message });
            }
        });

        app.MapPost("/api/live/interactive-brokers/auth/clear", async (InteractiveBrokersGatewayAuthService service, InteractiveBrokersAuthRequest request, CancellationToken cancellationToken) =>
        {
            try
            {
                var cleared = await service.ClearPersistedSessionAsync(request, cancellationToken);
                return Results.Ok(new ClearedResponse { Cleared = cleared });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new ErrorResponse { Error = ex.Message });
            }
        });
    }
}
