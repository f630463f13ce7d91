/*
 * Sends POST requests to a remote worker through the shared `_http` client, serializing request
 * bodies with `WriteJsonOptions` and reading replies with `ReadJsonOptions`. The typed call throws
 * on a non-success status. The raw call returns the status, content type and body whatever the
 * status is. The restart and stop calls report success as a bool, and log any exception with the
 * worker's configured name before rethrowing it.
 */
using System.Net.Http.Headers;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    public async Task<TResponse?> PostJsonAsync<TRequest, TResponse>(string relativePath, TRequest request, CancellationToken cancellationToken)
    {
        using var response = await WelvoroJsonSerializer.PostAsJsonAsync(_http, relativePath, request, WriteJsonOptions, cancellationToken);
        // Throws for any non-2xx status, so the body is deserialized only for successful
        // responses.
        response.EnsureSuccessStatusCode();
        return await WelvoroJsonSerializer.ReadFromJsonAsync<TResponse>(response.Content, ReadJsonOptions, cancellationToken);
    }

    public async Task<(int StatusCode, string ContentType, string Body)> PostJsonRawAsync<T>(string relativePath, T request, CancellationToken cancellationToken = default)
    {
        using var response = await WelvoroJsonSerializer.PostAsJsonAsync(_http, relativePath, request, WriteJsonOptions, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // When the response has no Content-Type header, `application/json` is reported instead.
        return ((int)response.StatusCode, response.Content.Headers.ContentType?.ToString() ?? "application/json", body);
    }

    public async Task<bool> RestartLiveSessionAsync(string sessionId, string? RecoveryMode, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await WelvoroJsonSerializer.PostAsJsonAsync(
                _http,
                $"/internal/runtime/sessions/{sessionId}/restart",
                new LiveSessionRestartRequest { RecoveryModeOverride = string.IsNullOrWhiteSpace(RecoveryMode) ? null : RecoveryMode.Trim() },
                WriteJsonOptions,
                cancellationToken);
            // A non-success status returns false instead of throwing. Only transport errors or
            // cancellation reach the catch.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Remote worker {Worker} restart failed", configuration.Name);
            throw;
        }
    }

    public async Task<bool> StopWorkerJobAsync(string Path, CancellationToken cancellationToken)
    {
        try
        {
            // The POST carries no body; `Path` goes straight into the URL.
            return (await _http.PostAsync($"/internal/runtime/jobs/{Path}/stop", content: null, cancellationToken)).IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Remote worker {Worker} job stop failed", configuration.Name);
            throw;
        }
    }

    public async Task<bool> StopLiveSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.PostAsync($"/internal/runtime/sessions/{sessionId}/stop", content: null, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Remote worker {Worker} stop failed", configuration.Name);
            throw;
        }
    }
}
