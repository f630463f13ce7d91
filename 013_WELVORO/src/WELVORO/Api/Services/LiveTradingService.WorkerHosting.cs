using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The session restart and the observed-chart removal the worker-hosting handler calls (Program.WorkerHosting.cs): a chart
/// observed from a remote worker's session is removed only while it is the one the caller saw,
/// started at the time it observed.
/// </summary>
public sealed partial class LiveTradingService
{
    public enum ObservedChartRemoval
    {
        Removed,
        NotFound,
        ObservationChanged,
        UnsupportedSession
    }

    public async Task<ObservedChartRemoval> RemoveObservedChartAsync(string sessionId, DateTime observedAtUtc, CancellationToken cancellationToken)
    {
        if (!TryGetSession(sessionId, out var session))
            return ObservedChartRemoval.NotFound;
        if (!session.IsRemote)
            return ObservedChartRemoval.UnsupportedSession;
        if (session.StartedAt != observedAtUtc)
            return ObservedChartRemoval.ObservationChanged;
        return await RemoveSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ? ObservedChartRemoval.Removed
            : ObservedChartRemoval.NotFound;
    }

    /// <summary>
    /// Stops the session and starts it again from its request, with the restart's recovery mode when
    /// it names one, as a portfolio restart does; false for an unknown id.
    /// </summary>
    public async Task<bool> RestartSessionAsync(string sessionId, string? recoveryModeOverride, CancellationToken cancellationToken, LiveSessionRestartRequest? recoveryOptions = null)
    {
        if (!TryGetSession(sessionId, out var session))
            return false;

        StopSession(session);
        sessions.TryRemove(session.Id, out _);
        var request = session.Request;
        if (!string.IsNullOrWhiteSpace(recoveryModeOverride))
            request.RecoveryMode = recoveryModeOverride;
        await StartSessionCoreAsync(request, session.PortfolioId, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
