/*
 * Routes a job command to one of four operations and starts live portfolios or sessions, gating
 * remote starts behind a license check. GetJobResultAsync normalizes the command, compares it with
 * values from Localization.Messages, and passes the raw command as the context id. Both start
 * methods delegate to mLiveSessions once any needed check has completed.
 */
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using WELVORO.Api.Services;
using WELVORO.Api.Security;
using WELVORO.Core.Configuration;
using System;

namespace WELVORO.Api.Mcp;

public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    /// <summary>
    /// Picks one of four job operations by command; each passes context.Id with a different
    /// context member.
    /// </summary>
    public async Task<WelvoroOperationResponse> GetJobResultAsync(
        string RawCommand, string Command, CancellationToken ct)
    {
        var context = new OperationContext();
        context.Facade = this;
        context.Id = RawCommand;

        // Trimming and lower-casing make " ABC " match "abc"; a null Command throws here.
        var normalizedCommand = Command.Trim().ToLowerInvariant();

        // Branches are tried in order and the first match returns; since the command is now
        // lowercase, a compared value containing uppercase letters can never match.
        if (normalizedCommand == Localization.Messages.akI())
            return await RunOperationAsync(context.Id, context.StopSession,
                Localization.Messages.ajT(), Localization.Messages.ali()).ConfigureAwait(false);

        if (normalizedCommand == Localization.Messages.Ets())
            return await RunOperationAsync(context.Id, context.RemoveSession,
                Localization.Messages.ix(), Localization.Messages.Fca()).ConfigureAwait(false);

        if (normalizedCommand == Localization.Messages.aKM())
            return await RunOperationAsync(context.Id, context.StopPortfolio,
                Localization.Messages.BuJ(), Localization.Messages.cKp()).ConfigureAwait(false);

        if (normalizedCommand == Localization.Messages.FcC())
            return await RunOperationAsync(context.Id, context.RemovePortfolio,
                Localization.Messages.bWN(), Localization.Messages.Fcc()).ConfigureAwait(false);

        // No match throws, embedding the original, unnormalized Command between two message parts.
        throw new InvalidOperationException(
            Localization.Messages.FcD() + Command + Localization.Messages.Fcd());
    }

    private async Task<LivePortfolioStartResponse> StartPortfolioAsync(
        LivePortfolioStartRequest request)
    {
        // The check runs if the target is a remote worker or any requested session satisfies the
        // gcye predicate; otherwise the start proceeds directly.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn)
            || request.Sessions.Any(SessionFilters.SessionPredicateHolder.gcye))
        {
            // No caller token exists, so default is passed and this check cannot be cancelled.
            await CustomerReleaseMode.EnsureProfessionalAllowedAsync(mLicenseClient,
                Localization.Messages.hY(), default).ConfigureAwait(false);
        }

        return await mLiveSessions.StartPortfolioAsync(request, default).ConfigureAwait(false);
    }

    private async Task<LiveSessionStartResponse> StartSessionAsync(
        LiveSessionStartRequest request)
    {
        // Unlike portfolio starts, only the run target decides whether the check runs.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn))
        {
            await CustomerReleaseMode.EnsureProfessionalAllowedAsync(mLicenseClient,
                Localization.Messages.hY(), default).ConfigureAwait(false);
        }

        return await mLiveSessions.StartSessionAsync(request, null, default).ConfigureAwait(false);
    }
}
