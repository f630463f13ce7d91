using WELVORO.Api.Models;
using WELVORO.Api.Security;

namespace WELVORO.Api.Mcp;

/// <summary>In-process facade for MCP.</summary>
public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    /// <summary>
    /// Updates the stored configuration of a session via <see cref="WelvoroLiveSessionService.UpdateSessionConfigurationAsync"/>.
    /// Remote worker targets require the licensed remote feature first. No session row → KNF.
    /// </summary>
    public async Task<LiveSessionStartRequest> ReplaceSessionAsync(string sessionId, LiveSessionStartRequest request,
        bool applyImmediately)
    {
        // The licence check runs before the update, so a refused remote-worker target leaves the
        // stored configuration untouched.
        if (CustomerReleaseMode.IsRemoteWorkerTarget(request.RunOn))
            await CustomerReleaseMode
                .EnsureProfessionalAllowedAsync(_licensing, MsLicensingConstants.AllCtraderRemoteFeatureId)
                .ConfigureAwait(false);
        // A null result means no session matched the id. It becomes KeyNotFoundException, so
        // callers never receive null.
        return await _liveSessions.UpdateSessionConfigurationAsync(sessionId, request, applyImmediately)
                   .ConfigureAwait(false) ??
               throw new KeyNotFoundException($"Session not found: {sessionId}");
    }
}
