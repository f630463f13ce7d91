/*
 * Reads live-session and optimization state from a remote worker over HTTP. Each method builds its
 * route from localized route pieces with the session id inserted as given. A 404 response yields
 * null, and any other non-success status throws. The three GET methods log failures with the
 * worker's configured name and rethrow them, while the order estimate lets failures propagate
 * unlogged.
 */
using System.Net;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    /// <summary>
    /// Unlike the status and result calls, a successful response that deserializes to null is
    /// treated as an error here, so null from this method only ever means 404.
    /// </summary>
    public async Task<LiveSessionSnapshotResponse?> GetLiveSessionSnapshotAsync(string sessionId, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync($"{Localization.Messages.LiveSessionsRoute()}{sessionId}{Localization.Messages.LiveSessionSnapshotRouteSuffix()}", ct);
            // EnsureSuccessStatusCode on the next line throws for every other non-success status,
            // so missing sessions are the only quiet failure.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<LiveSessionSnapshotResponse>(response.Content, ReadJsonOptions, ct)
                   ?? throw new InvalidDataException(Localization.Messages.WorkerLiveSessionSnapshotErrorMessage());
        }
        catch (Exception ex)
        {
            // The catch covers every exception, including cancellation and the
            // InvalidDataException above; `throw;` rethrows it with its original stack trace.
            logger.LogError(ex, Localization.Messages.WorkerGetLiveSessionSnapshotErrorFormat(), configuration.Name);
            throw;
        }
    }

    public async Task<LiveSessionStatusResponse?> GetLiveSessionStatusAsync(string sessionId, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync($"{Localization.Messages.LiveSessionsRoute()}{sessionId}", ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            // A null deserialization result is returned unchanged, so callers can't tell it apart
            // from a 404.
            return await WelvoroJsonSerializer.ReadFromJsonAsync<LiveSessionStatusResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Localization.Messages.WorkerGetLiveSessionStatusErrorFormat(), configuration.Name);
            throw;
        }
    }

    public async Task<OptimizationResultResponse?> GetOptimizationResultAsync(string sessionId, CancellationToken ct)
    {
        try
        {
            // Results live under the optimization-session route, not the live-sessions route used
            // by the other calls.
            using var response = await _http.GetAsync($"{Localization.Messages.OptimizationSessionRouteSegment()}{sessionId}{Localization.Messages.OptimizationResultRouteSuffix()}", ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<OptimizationResultResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Localization.Messages.WorkerGetOptimizationResultErrorFormat(), configuration.Name);
            throw;
        }
    }

    /// <summary>
    /// With no try/catch here, errors reach the caller without being logged.
    /// </summary>
    public async Task<LiveOrderEstimateResponse?> EstimateLiveOrderAsync(string sessionId, decimal lots, CancellationToken ct)
    {
        // The request body carries only the lot count.
        using var response = await WelvoroJsonSerializer.PostAsJsonAsync<LiveOrderEstimateRequest>(_http, $"{Localization.Messages.LiveSessionsRoute()}{sessionId}{Localization.Messages.LiveSessionOrderEstimateSuffix()}", new LiveOrderEstimateRequest { Lots = lots }, WriteJsonOptions, ct);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await WelvoroJsonSerializer.ReadFromJsonAsync<LiveOrderEstimateResponse>(response.Content, ReadJsonOptions, ct);
    }
}
