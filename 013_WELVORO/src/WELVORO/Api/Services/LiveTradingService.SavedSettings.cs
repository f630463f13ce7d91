using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>What the sent-alert history and the saved-settings routes read of the live sessions.</summary>
public sealed partial class LiveTradingService
{
    /// <summary>Raised with a session's id when it starts, stops or goes away.</summary>
    public event Action<string>? SessionChanged;

    /// <summary>
    /// The newest running session that took over from a stopped one: same algorithm and symbol,
    /// started after it. Null for an unknown id, a session still running, or none.
    /// </summary>
    public string? FindRunningSuccessorSessionId(string sessionId)
    {
        if (!TryGetSession(sessionId, out var stopped)
            || stopped.Status is LiveSessionStatus.Running or LiveSessionStatus.RemoteRunning)
            return null;
        return sessions.Values
            .Where(session => session.Status is LiveSessionStatus.Running or LiveSessionStatus.RemoteRunning
                && session.StartedAt > stopped.StartedAt
                && string.Equals(session.Request.Algorithm, stopped.Request.Algorithm, StringComparison.OrdinalIgnoreCase)
                && string.Equals(session.Request.Symbol, stopped.Request.Symbol, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(session => session.StartedAt)
            .Select(session => session.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// The session to save, with the secrets of an active session of the same connection where the
    /// terminal sent it without them (answers carry no secrets).
    /// </summary>
    public LiveSessionStartRequest PreserveActiveSessionSecretsForSave(LiveSessionStartRequest request)
        => LiveSettingsStore.WithActiveSecrets(request, ActiveRequests());

    /// <summary>The portfolio to save, each session with the secrets of an active session of the same connection.</summary>
    public LivePortfolioStartRequest PreserveActiveSessionSecretsForSave(LivePortfolioStartRequest request)
    {
        var active = ActiveRequests();
        return new LivePortfolioStartRequest
        {
            Name = request.Name,
            RunOn = request.RunOn,
            Sessions = request.Sessions.Select(session => LiveSettingsStore.WithActiveSecrets(session, active)).ToList(),
        };
    }

    private List<LiveSessionStartRequest> ActiveRequests()
        => sessions.Values
            .Where(session => session.Status is LiveSessionStatus.Starting or LiveSessionStatus.Running or LiveSessionStatus.RemoteRunning)
            .Select(session => session.Request)
            .ToList();
}
