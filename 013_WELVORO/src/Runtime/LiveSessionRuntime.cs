/*
 * Connects the supervisor's runtime interface to a session manager and a start-request provider.
 * Listing sessions passes straight through to the manager. Starting a session first stops any
 * stale session, then gets the latest local start request for the instance key. It then hands that
 * request to the manager with no owner principal.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Microsoft.Extensions.Logging;

namespace Runtime;

internal sealed partial class LiveSessionRuntime : IRequiredLiveSessionRuntime
{
    public async Task<IReadOnlyList<LiveSessionStatusResponse>> GetSessionsAsync(
        CancellationToken ct)
    {
        return await _manager
            .GetSessionsAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task<LiveSessionStartResponse?> StartSessionAsync(
        string? staleSessionId,
        string requiredInstanceKey,
        CancellationToken ct)
    {
        // A null or blank stale id skips the stop entirely.
        if (!string.IsNullOrWhiteSpace(staleSessionId))
        {
            await _manager
                .StopSessionAsync(staleSessionId, ct)
                .ConfigureAwait(false);
        }

        LiveSessionStartRequest? request = _startProvider.GetLatestLocalSessionRequest(requiredInstanceKey);

        if (request is null)
        {
            return null;
        }

        // A request whose recovery mode is None (compared case-insensitively) is refused. It logs
        // an error and returns null, the same result as when no request exists.
        if (string.Equals(
                request.RecoveryMode,
                LiveRecoveryMode.None.ToString(),
                StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(RequiredLiveSessionSupervisorError, requiredInstanceKey);
            return null;
        }

        return await _manager
            .StartSessionAsync(
                request,
                ownerPrincipal: null,
                ct)
            .ConfigureAwait(false);
    }
}
