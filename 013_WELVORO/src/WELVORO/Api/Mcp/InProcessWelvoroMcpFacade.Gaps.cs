using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;

namespace WELVORO.Api.Mcp;

public sealed partial class InProcessWelvoroMcpFacade
{
    private readonly LiveTradingService mLiveSessions;
    private readonly IProfessionalTierGate mLicenseClient;

    public InProcessWelvoroMcpFacade(LiveTradingService liveSessions, IProfessionalTierGate licenseClient)
    {
        mLiveSessions = liveSessions;
        mLicenseClient = licenseClient;
    }

    /// <summary>Starts a live session in this process, behind the Professional check for a remote target.</summary>
    public Task<LiveSessionStartResponse> StartLiveSessionAsync(LiveSessionStartRequest request) => StartSessionAsync(request);

    /// <summary>Runs an id's operation; false from it is a failed response with the failure message.</summary>
    private async Task<WelvoroOperationResponse> RunOperationAsync(string id, Func<Task<bool>> operation, string successMessage, string failureMessage)
    {
        var done = await operation().ConfigureAwait(false);
        return new WelvoroOperationResponse
        {
            Id = id,
            Status = done ? "Completed" : "Failed",
            Message = done ? successMessage : failureMessage
        };
    }

    /// <summary>The id a job command names and the four operations it may run on it.</summary>
    private sealed class OperationContext
    {
        public InProcessWelvoroMcpFacade Facade = null!;
        public string Id = string.Empty;
        public Func<Task<bool>> StopSession => () => Facade.mLiveSessions.StopSessionAsync(Id);
        public Func<Task<bool>> RemoveSession => () => Facade.mLiveSessions.RemoveSessionAsync(Id);
        public Func<Task<bool>> StopPortfolio => () => Facade.mLiveSessions.StopPortfolioAsync(Id);
        public Func<Task<bool>> RemovePortfolio => () => Facade.mLiveSessions.RemovePortfolioAsync(Id);
    }
}

/// <summary>The session filters a portfolio start applies.</summary>
internal static class SessionFilters
{
    internal static class SessionPredicateHolder
    {
        /// <summary>A session that runs on a remote worker.</summary>
        public static readonly Func<LiveSessionStartRequest, bool> gcye = session => CustomerReleaseMode.IsRemoteWorkerTarget(session.RunOn);
    }
}
