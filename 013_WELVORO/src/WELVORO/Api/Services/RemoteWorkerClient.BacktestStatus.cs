/*
 * Talks to a worker's backtest endpoints over the shared HTTP client, covering cancelling a job by
 * id and timestamp, reading its status and fetching broker history over a date range. The read
 * methods share one rule: a 404 becomes null or default, any other non-success status throws, and
 * success bodies go through the same JSON options.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// HTTP client for a single remote WELVORO worker node.
/// </summary>
public sealed partial class RemoteWorkerClient : IDisposable
{
    /// <summary>
    /// Returns the raw status code instead of throwing, so the caller decides what a failed DELETE
    /// means.
    /// </summary>
    private async Task<HttpStatusCode> RunBacktestStatusAsync(string jobId, DateTime timestamp, CancellationToken ct = default)
    {
        // Invariant culture keeps the timestamp text the same whatever the server's locale is.
        var stamp = timestamp.ToString(Resources.ProviderCatalog.ELN(), CultureInfo.InvariantCulture);
        using var res = await _http.DeleteAsync($"{Resources.ProviderCatalog.ELn()}{Uri.EscapeDataString(jobId)}{Resources.ProviderCatalog.ELO()}{Uri.EscapeDataString(stamp)}", ct);
        return res.StatusCode;
    }

    /// <summary>
    /// Any failure, including cancellation, is logged with the worker's configured name and
    /// rethrown, so callers still see the original exception.
    /// </summary>
    public async Task<BrokerHistoryResponse?> GetBacktestBrokerHistoryAsync(string requestPath, DateTime? startDate, DateTime? endDate, int limit, CancellationToken ct)
    {
        try
        {
            var url = BuildDateQuery(Resources.ProviderCatalog.ELd() + requestPath + Resources.ProviderCatalog.ElD(), startDate, endDate, limit, false);
            using var response = await _http.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<BrokerHistoryResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Resources.ProviderCatalog.Eld(), configuration.Name);
            throw;
        }
    }

    /// <summary>
    /// Uses the same 404-to-null and log-then-rethrow handling as the broker history call.
    /// </summary>
    private async Task<BacktestStatusResponse?> GetBacktestStatusAsync(string jobId, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(Resources.ProviderCatalog.ELd() + jobId, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<BacktestStatusResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Resources.ProviderCatalog.ElJ(), configuration.Name);
            throw;
        }
    }

    /// <summary>
    /// Not found yields default, which is null for reference types; this method logs nothing
    /// itself.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(path, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return default;
        response.EnsureSuccessStatusCode();
        return await WelvoroJsonSerializer.ReadFromJsonAsync<T>(response.Content, ReadJsonOptions, ct);
    }
}
