using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// What the required-sessions supervisor needs of the live runtime: the sessions that run now, and
/// a start of the latest saved request of a required instance key (stopping a stale session first).
/// </summary>
public interface IRequiredLiveSessionRuntime
{
    Task<IReadOnlyList<LiveSessionStatusResponse>> GetSessionsAsync(CancellationToken ct);

    Task<LiveSessionStartResponse?> StartSessionAsync(string? staleSessionId, string requiredInstanceKey, CancellationToken ct);
}
