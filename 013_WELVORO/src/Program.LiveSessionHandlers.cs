/*
 * Minimal API handlers for live trading sessions that call LiveTradingService and turn its results
 * and exceptions into HTTP results. Preflight, start and configuration update need the
 * professional tier when the request targets a remote worker, and they check this before calling
 * the service. Preflight and start route the request first, so the check reads the routed RunOn;
 * the configuration update checks RunOn as sent. A null from the service means the session does
 * not exist and becomes a 404 with a shared message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    private static async Task<IResult> PreflightLiveSessionAsync(
        LocalExecutionWorkerRouter router,
        LiveSessionStartRequest request,
        IProfessionalTierGate tierGate,
        CancellationToken cancellationToken,
        LiveTradingService tradingService,
        bool? preflightFlag)
    {
        // The tier check below reads RunOn from the routed request, not from the incoming one.
        var routedRequest = router.Route(request);
        if (CustomerReleaseMode.IsRemoteWorkerTarget(routedRequest.RunOn)
            && !await tierGate.IsProfessionalAllowedAsync(cancellationToken))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(
                Localization.Messages.ProfessionalTierRequiredMessage());
        }

        // An omitted flag becomes false here.
        var response = await tradingService.PreflightSessionAsync(
            routedRequest, preflightFlag.GetValueOrDefault(), cancellationToken);
        return Results.Ok(response);
    }

    private static async Task<IResult> StartLiveSessionAsync(
        LiveSessionStartRequest request,
        LocalExecutionWorkerRouter router,
        IProfessionalTierGate tierGate,
        CancellationToken cancellationToken,
        LiveTradingService tradingService)
    {
        // A null, empty or whitespace-only symbol returns 400 before routing or the tier check
        // runs.
        if (string.IsNullOrWhiteSpace(request.Symbol))
        {
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.SymbolRequiredMessage() });
        }

        try
        {
            // Reassigning the request means the tier check and StartSessionAsync both use the
            // routed version.
            request = router.Route(request);
            if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn)
                && !await tierGate.IsProfessionalAllowedAsync(cancellationToken))
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(
                    Localization.Messages.ProfessionalTierRequiredMessage());
            }

            var response = await tradingService.StartSessionAsync(request, null, default);
            // The location joins the prefix and the new session Id, so an Id of "abc" gives prefix
            // + "abc".
            return Results.Accepted(Localization.Messages.SessionLocationPrefix() + response.Id, response);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            // A tier refusal raised inside the service gives the same result as the check above,
            // but with the exception's own message.
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            // This catch must stay after the tier catch, or tier refusals would become plain 400s.
            return Results.BadRequest(ToErrorResponse(ex));
        }
    }

    private static async Task<IResult> GetLiveSessionStatusAsync(
        LiveTradingService tradingService,
        string sessionId)
    {
        // Status reads have no tier check, and a null status is the only not-found case.
        var status = await tradingService.GetSessionStatusAsync(sessionId, default);
        if (status == null)
        {
            return Results.NotFound(new ErrorResponse
            {
                Error = Localization.Messages.SessionNotFoundPrefix() + sessionId + Localization.Messages.SessionNotFoundSuffix()
            });
        }

        return Results.Ok(status);
    }

    private static async Task<IResult> UpdateLiveSessionConfigurationAsync(
        LiveSessionStartRequest request,
        IProfessionalTierGate tierGate,
        CancellationToken cancellationToken,
        LiveTradingService tradingService,
        string sessionId,
        bool? preserveFlag)
    {
        // RunOn is checked without routing, so a request routed elsewhere at start is judged here
        // by its raw target.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn)
            && !await tierGate.IsProfessionalAllowedAsync(cancellationToken))
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(
                Localization.Messages.ProfessionalTierRequiredMessage());
        }

        try
        {
            // An omitted preserve flag becomes true, while the preflight flag becomes false.
            var updated = await tradingService.UpdateSessionConfigurationAsync(
                sessionId, request, preserveFlag.GetValueOrDefault(true), default);
            if (updated == null)
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = Localization.Messages.SessionNotFoundPrefix() + sessionId + Localization.Messages.SessionNotFoundSuffix()
                });
            }

            return Results.Ok(updated);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure returns 400 carrying the raw exception message.
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    private static async Task<IResult> UpdateLiveSessionFixedRiskAsync(
        LiveTradingService tradingService,
        string sessionId,
        LiveFixedRiskUpdateRequest request,
        CancellationToken cancellationToken)
    {
        // There is no tier check up front, so the tier result comes only from an exception the
        // service throws.
        try
        {
            // This handler passes the caller's cancellation token on to the service.
            var response = await tradingService.UpdateSessionFixedRiskAsync(sessionId, request, cancellationToken);
            if (response == null)
            {
                return Results.NotFound(new ErrorResponse
                {
                    Error = Localization.Messages.SessionNotFoundPrefix() + sessionId + Localization.Messages.SessionNotFoundSuffix()
                });
            }

            return Results.Ok(response);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }
}
