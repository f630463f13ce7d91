/*
 * Registers HTTP routes for system information, connection status, resource usage and provider
 * credential settings, each delegating to a service resolved from dependency injection. Write
 * routes read JSON bodies through the LiveFleetEndpoints helpers using source-generated serializer
 * metadata. Validation exceptions thrown by the services become 400 errors carrying the
 * ValidationFailed catalog code.
 */
using System.Text.Json;
using WELVORO.Alpaca;
using WELVORO.Api.Infrastructure.Security;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Serialization;
using Microsoft.AspNetCore.Mvc;
using ModelContextProtocol.Protocol;

namespace WELVORO.Api.Endpoints;

public static class SystemStatusEndpoints
{
    public static IEndpointRouteBuilder MapSystemStatusEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet("/api/system-info", ([FromServices] SystemInfoService service) => Results.Ok(service.GetPaths()));
        app.MapGet("/api/connections/status", async ([FromServices] ConnectionsStatusService service, CancellationToken cancellationToken) =>
            Results.Ok(await service.GetStatusAsync(cancellationToken).ConfigureAwait(false)));
        // The live trading service is injected here and handed to the resource query, which takes
        // it as an argument.
        app.MapGet("/api/system/resources", async ([FromServices] SystemInfoService service, [FromServices] LiveTradingService liveTrading, CancellationToken cancellationToken) =>
            Results.Ok(await service.GetResourcesAsync(liveTrading, cancellationToken).ConfigureAwait(false)));
        app.MapGet("/api/settings/provider-credentials", ([FromServices] MassiveSettingsService service) =>
            Results.Ok(service.GetCurrent()));
        app.MapPut("/api/settings/provider-credentials", async (HttpContext context, [FromServices] MassiveSettingsService service) =>
        {
            var request = await LiveFleetEndpoints.ReadBodyAsync(context, WelvoroJsonSerializerContext.Default.MassiveSettingsUpdateRequest)
                .ConfigureAwait(false);
            // Only the settings validation exception becomes a 400 error with its message. Any
            // other exception leaves the handler unhandled.
            try
            {
                return Results.Ok(service.Update(request));
            }
            catch (MassiveSettingsValidationException ex)
            {
                return LiveFleetEndpoints.Error(400, WelvoroErrorCatalog.ValidationFailed, ex.Message);
            }
        });
        app.MapPost("/api/settings/provider-credentials/alpaca/check", async (HttpContext context, [FromServices] AlpacaAccountCheckService service, CancellationToken cancellationToken) =>
        {
            // A missing body yields null, which falls back to a default request, so the check can
            // run with no payload.
            var request = await LiveFleetEndpoints.ReadOptionalBodyAsync(context, WelvoroJsonSerializerContext.Default.AlpacaAccountCheckRequest)
                .ConfigureAwait(false) ?? new AlpacaAccountCheckRequest();
            try
            {
                return Results.Ok(await service.CheckAsync(request, cancellationToken).ConfigureAwait(false));
            }
            catch (AlpacaAccountCheckValidationException ex)
            {
                return LiveFleetEndpoints.Error(400, WelvoroErrorCatalog.ValidationFailed, ex.Message);
            }
        });
        // Returning the builder lets callers chain further route registrations.
        return app;
    }
}
