/*
 * Exposes the local Broker Relay over REST as five minimal-API routes: a monitor snapshot, the
 * relay host's status, starting and stopping the host, and a settings update. Each handler gets
 * the Professional-plan gate and one service by injection, but the routes use the gate
 * differently. The monitor and start routes refuse with the tier result before calling their
 * service. The settings route refuses only when the request enables the relay. The status and stop
 * routes do not refuse; they pass the gate's answer to the host service. Known service exceptions
 * become ErrorResponse bodies carrying contract error codes, matching the status codes declared in
 * each route's metadata.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using GateErrorResponse = WELVORO.Api.Models.ErrorResponse;

namespace WELVORO.Api.Endpoints;

/// <summary>CustomerRelease REST: local Broker Relay monitor &amp; controls, gated by the Professional plan (not MCP).</summary>
public static class RelayMonitorRestEndpoints
{
    /// <summary>
    /// Shared refusal text used by the three routes that can return the tier-required result.
    /// </summary>
    private const string ProfessionalTierRequiredMessage = "Broker Relay requires the Professional plan.";

    public static IEndpointRouteBuilder MapRelayMonitorRestEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(RelayCustomerReleaseApiContractV1.RelayMonitorEndpointPath, async (
            IProfessionalTierGate gate,
            RelayMonitorRestService monitor,
            CancellationToken cancellationToken) =>
        {
            // The gate is checked first, so non-Professional callers never cause a snapshot to be
            // built.
            if (!await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(ProfessionalTierRequiredMessage);
            }

            try
            {
                return Results.Ok(await monitor.GetSnapshotAsync(cancellationToken).ConfigureAwait(false));
            }
            catch (RelayMonitorUnavailableException ex)
            {
                return Results.Json(
                    new ErrorResponse { Error = ex.Message, ErrorCode = RelayCustomerReleaseApiContractV1.ErrorCodes.RelayMonitorUnavailable },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        })
        .WithName("GetRelayMonitor")
        .WithTags(RelayCustomerReleaseApiContractV1.SwaggerTag)
        .WithSummary("Aggregated local Broker Relay monitor snapshot")
        .Produces<RelayMonitorSnapshotResponse>()
        .Produces<GateErrorResponse>(StatusCodes.Status403Forbidden)
        .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        app.MapGet(RelayCustomerReleaseApiContractV1.LocalRelayHostPath, async (
            IProfessionalTierGate gate,
            LocalBrokerRelayHostService relayHost,
            CancellationToken cancellationToken) =>
        {
            // This route is not gated: the gate's boolean is handed to GetStatus instead of used
            // to refuse, so callers on any plan get a 200 with whatever status the service builds
            // for that flag.
            return Results.Ok(relayHost.GetStatus(await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false)));
        })
        .WithName("GetLocalBrokerRelayStatus")
        .WithTags(RelayCustomerReleaseApiContractV1.SwaggerTag)
        .Produces<LocalBrokerRelayStatusResponse>();

        app.MapPost(RelayCustomerReleaseApiContractV1.LocalRelayHostStartPath, async (
            IProfessionalTierGate gate,
            StartLocalBrokerRelayRequest request,
            LocalBrokerRelayHostService relayHost,
            CancellationToken cancellationToken) =>
        {
            if (!await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(ProfessionalTierRequiredMessage);
            }

            try
            {
                // The body is bound from JSON before the handler runs, and validation problems are
                // expected from StartRelayAsync as ArgumentException.
                return Results.Ok(await relayHost.StartRelayAsync(request, cancellationToken).ConfigureAwait(false));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = RelayCustomerReleaseApiContractV1.ErrorCodes.LocalRelayConnectRejected });
            }
            catch (Exception ex)
            {
                return Results.Json(
                    new ErrorResponse { Error = "Local broker relay host failed: " + ex.Message, ErrorCode = RelayCustomerReleaseApiContractV1.ErrorCodes.LocalRelayHostStartFailed },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .WithName("StartLocalBrokerRelay")
        .WithTags(RelayCustomerReleaseApiContractV1.SwaggerTag)
        .Produces<LocalBrokerRelayStatusResponse>()
        .Produces<GateErrorResponse>(StatusCodes.Status403Forbidden)
        .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
        .Produces<ErrorResponse>(StatusCodes.Status500InternalServerError);

        app.MapPost(RelayCustomerReleaseApiContractV1.LocalRelayHostStopPath, async (
            IProfessionalTierGate gate,
            LocalBrokerRelayHostService relayHost,
            CancellationToken cancellationToken) =>
        {
            // The gate result is awaited before StopRelayAsync runs and is passed in as an
            // argument, so a caller without the plan still reaches the stop logic.
            return Results.Ok(await relayHost.StopRelayAsync(
                await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false));
        })
        .WithName("StopLocalBrokerRelay")
        .WithTags(RelayCustomerReleaseApiContractV1.SwaggerTag)
        .Produces<LocalBrokerRelayStatusResponse>();

        // The settings path is the monitor path with the settings suffix appended.
        app.MapPut(RelayCustomerReleaseApiContractV1.RelayMonitorEndpointPath + RelayCustomerReleaseApiContractV1.RelaySettingsPathSuffix, async (
            IProfessionalTierGate gate,
            UpdateRelaySettingsRequest request,
            RelaySettingsStore relaySettingsStore,
            CancellationToken cancellationToken) =>
        {
            // The && short-circuits, so the gate is queried only when the request sets Enabled to
            // true; a request with Enabled false is saved for any caller.
            if (request.Enabled && !await gate.IsProfessionalAllowedAsync(cancellationToken).ConfigureAwait(false))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(ProfessionalTierRequiredMessage);
            }

            try
            {
                // Save runs synchronously, and the cancellation token is not passed to it.
                return Results.Ok(relaySettingsStore.Save(request));
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = RelayCustomerReleaseApiContractV1.ErrorCodes.RelaySettingsUpdateFailed });
            }
        })
        .WithName("UpdateRelayMonitorSettings")
        .WithTags(RelayCustomerReleaseApiContractV1.SwaggerTag)
        .Produces<RelayMonitorSettingsResponse>()
        .Produces<GateErrorResponse>(StatusCodes.Status403Forbidden)
        .Produces<ErrorResponse>(StatusCodes.Status400BadRequest);

        // Returning the builder lets the caller chain further mappings after this one.
        return app;
    }
}
