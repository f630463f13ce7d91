/*
 * Turns portfolio-start requests into HTTP results. The first overload returns the router's
 * unsupported result when the router has customer services, and otherwise forwards to the second.
 * The second uses the injected service or the shared static one, rejects a missing body, and
 * applies the professional-tier gate only when the service says this start needs it. It then
 * starts the session and maps the outcome to 200, 400 or 409.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;

using Microsoft.AspNetCore.Http.HttpResults;

namespace WELVORO.Api;

public partial class Program
{
    internal static async Task<Microsoft.AspNetCore.Http.IResult> StartPortfolioSessionAsync(
        LivePortfolioStartRequest? request,
        LocalExecutionWorkerRouter localWorkerRouter,
        IProfessionalTierGate professionalTierGate,
        CancellationToken cancellationToken,
        LiveTradingService? liveTradingService = null,
        bool strategyAccessAlreadyVerified = false)
    {
        // When customer services are present, the router's unsupported result comes back before
        // the gate or service is reached.
        if (localWorkerRouter.HasCustomerServices)
            return localWorkerRouter.UnsupportedRequestResult();

        // The target overload takes strategyAccessAlreadyVerified before liveTradingService, so
        // the arguments are passed in that order.
        return await StartPortfolioSessionAsync(
            request,
            professionalTierGate,
            cancellationToken,
            strategyAccessAlreadyVerified,
            liveTradingService).ConfigureAwait(false);
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> StartPortfolioSessionAsync(
        LivePortfolioStartRequest? request,
        IProfessionalTierGate professionalTierGate,
        CancellationToken cancellationToken,
        bool strategyAccessAlreadyVerified = false,
        LiveTradingService? liveTradingService = null)
    {
        // With no injected service, the shared static instance is used.
        var service = liveTradingService ?? _liveTradingService;
        if (request is null)
            return Microsoft.AspNetCore.Http.Results.BadRequest(new ErrorResponse { Error = "Request body is required" });

        // Paper/default accounts stay free; a broker account is the paid boundary.
        if (await LiveTradingService.PortfolioStartRequiresProfessionalAccessAsync(
                request,
                cancellationToken).ConfigureAwait(false))
        {
            // Only ProfessionalTierRequiredException becomes a tier-required result; any other
            // exception from the gate propagates.
            try
            {
                await professionalTierGate.EnsureProfessionalAccessAsync(
                        PortfolioStartProfessionalRequirement,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (ProfessionalTierRequiredException ex)
            {
                return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
            }
        }

        try
        {
            var response = await service.StartPortfolioSessionAsync(
                    request,
                    cancellationToken,
                    strategyAccessAlreadyVerified)
                .ConfigureAwait(false);
            // A rejected start still returns the full response object as the 400 body, not an
            // ErrorResponse.
            return response.Accepted
                ? Microsoft.AspNetCore.Http.Results.Ok(response)
                : Microsoft.AspNetCore.Http.Results.BadRequest(response);
        }
        catch (InvalidOperationException ex) when (
            ex is LiveReleaseRecoveryBlocksStartException
                or LiveConfirmationChangedException)
        {
            // Only the two listed InvalidOperationException subtypes become 409; any other
            // propagates to the caller.
            return Microsoft.AspNetCore.Http.Results.Conflict(new ErrorResponse { Error = ex.Message });
        }
    }

}
