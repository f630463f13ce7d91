/*
 * Minimal API handlers for live portfolios: start, status, stop, restart, removal and audit bars
 * for a strategy run. Each handler hands the work to LiveTradingService and turns the result into
 * an HTTP result. Start validates the request, routes it, checks the professional tier gate, and
 * only then starts the portfolio. A false or null answer from the service becomes 404 with the
 * portfolio id in the message.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;

public partial class Program
{
    private static async Task<IResult> StartPortfolioAsync(
        LivePortfolioStartRequest request,
        LocalExecutionWorkerRouter router,
        IProfessionalTierGate professionalGate,
        CancellationToken cancellationToken,
        LiveTradingService service)
    {
        // Both validation checks return 400 before the router or gate is called, so a missing name
        // or an empty session list never reaches them.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.eFK() });

        if (request.Sessions.Count == 0)
            return Results.BadRequest(new ErrorResponse { Error = Localization.Messages.eFk() });

        try
        {
            // Routing comes first because the routed RunOn decides whether a remote worker is the
            // target, which the tier check reads next.
            request = router.Route(request);

            var requiresProfessional = CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn) ||
                                       request.Sessions.Any(LiveSessionStartPredicate);
            // The gate is queried only when a remote target or a matching session needs the
            // professional tier. The flag stays true only if the gate then refuses.
            if (requiresProfessional)
                requiresProfessional = !await professionalGate.IsProfessionalAllowedAsync(cancellationToken);

            if (requiresProfessional)
                return CustomerReleaseMode.ProfessionalTierRequiredResult(Localization.Messages.hY());

            var response = await service.StartPortfolioAsync(request, default);
            // The location is a localized prefix joined to the new portfolio's Id.
            return Results.Accepted(Localization.Messages.eBt() + response.Id, response);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure from routing, the gate or the service becomes 400 through
            // ToErrorResponse.
            return Results.BadRequest(ToErrorResponse(ex));
        }
    }

    private static async Task<IResult> GetPortfolioStatusAsync(LiveTradingService service, string portfolioId)
    {
        var status = await service.GetPortfolioStatusAsync(portfolioId, default);
        // A null status means the id is unknown, so it returns 404.
        return status != null
            ? Results.Ok(status)
            : Results.NotFound(new ErrorResponse { Error = Localization.Messages.eFL() + portfolioId + Localization.Messages.DuM() });
    }

    private static async Task<IResult> StopPortfolioAsync(LiveTradingService service, string portfolioId)
    {
        return await service.StopPortfolioAsync(portfolioId, default)
            ? Results.Ok(new IdStatusResponse { Id = portfolioId, Status = Localization.Messages.ajT() })
            : Results.NotFound(new ErrorResponse { Error = Localization.Messages.eFL() + portfolioId + Localization.Messages.DuM() });
    }

    private static async Task<IResult> RestartPortfolioAsync(
        LiveTradingService service,
        string portfolioId,
        LiveSessionRestartRequest request)
    {
        bool restarted;
        try
        {
            restarted = await service.RestartPortfolioAsync(portfolioId, default, request);
        }
        catch (ProfessionalTierRequiredException ex)
        {
            return CustomerReleaseMode.ProfessionalTierRequiredResult(ex.Message);
        }
        catch (InvalidOperationException ex) when (ex is LiveReleaseRecoveryBlocksStartException or LiveConfirmationChangedException)
        {
            return Results.Conflict(new ErrorResponse { Error = ex.Message });
        }

        return restarted
            ? Results.Ok(new IdStatusResponse { Id = portfolioId, Status = Localization.Messages.ix() })
            : Results.NotFound(new ErrorResponse { Error = Localization.Messages.eFL() + portfolioId + Localization.Messages.DuM() });
    }

    private static async Task<IResult> RemovePortfolioAsync(LiveTradingService service, string portfolioId)
    {
        return await service.RemovePortfolioAsync(portfolioId, default)
            ? Results.Ok(new IdStatusResponse { Id = portfolioId, Status = Localization.Messages.BuJ() })
            : Results.NotFound(new ErrorResponse { Error = Localization.Messages.eFL() + portfolioId + Localization.Messages.DuM() });
    }

    private static async Task<IResult> GetAuditStrategyRunBarsAsync(
        LiveTradingService service,
        string strategyId,
        int? maxBars,
        CancellationToken cancellationToken)
    {
        // When the caller gives no maxBars, the limit is 4000.
        return Results.Ok(await service.GetAuditStrategyRunBarsAsync(strategyId, maxBars ?? 4000, cancellationToken));
    }
}
