/*
 * Fetches one page of a remote backtest's chart bars from a worker over HTTP and returns null when
 * the worker answers 404. It builds a query from the paging values and whichever filters are set,
 * fills the worker's path format with the escaped job id, sends a GET through the shared client
 * and reads the body with the client's JSON read options. Any other failure is logged with the
 * worker's configured name and rethrown unchanged.
 */
using System.Globalization;
using System.Net;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient
{
    /// <summary>
    /// A page of a backtest's chart bars from the worker that ran it, asked with the same filters
    /// as the local bars handler; null when the worker does not know the backtest (404).
    /// </summary>
    public async Task<BacktestBarsResponse?> GetBacktestChartBarsAsync(
        string remoteJobId, string? instrumentId, string? dataSource, decimal? priceOverride, string? timeframe,
        DateTime? fromTime, DateTime? toTime, int skip, int take, CancellationToken ct = default)
    {
        try
        {
            // The paging pair is always sent, even when zero, and is formatted with the invariant
            // culture whatever the thread's culture is.
            var query = new List<string>
            {
                Localization.Messages.Bt() + "=" + skip.ToString(CultureInfo.InvariantCulture),
                Localization.Messages.Cq() + "=" + take.ToString(CultureInfo.InvariantCulture),
            };
            void Add(string name, string? value)
            {
                // A null or blank filter is left out rather than sent empty; a set value is
                // percent-escaped, so "1 h" is sent as "1%20h".
                if (!string.IsNullOrWhiteSpace(value))
                    query.Add(name + "=" + Uri.EscapeDataString(value));
            }
            Add(nameof(instrumentId), instrumentId);
            Add(nameof(dataSource), dataSource);
            Add(nameof(priceOverride), priceOverride?.ToString(CultureInfo.InvariantCulture));
            Add(nameof(timeframe), timeframe);
            // The round-trip "O" format keeps the full tick precision and the Kind marker, so the
            // worker can parse back the same instant.
            Add(nameof(fromTime), fromTime?.ToString("O", CultureInfo.InvariantCulture));
            Add(nameof(toTime), toTime?.ToString("O", CultureInfo.InvariantCulture));
            var url = string.Format(CultureInfo.InvariantCulture, Localization.Messages.RemoteBacktestBarsPathFormat(), Uri.EscapeDataString(remoteJobId))
                + "?" + string.Join("&", query);
            using var response = await _http.GetAsync(url, ct);
            // The 404 check has to come before EnsureSuccessStatusCode, which would otherwise
            // throw for it; any other non-success status throws and reaches the log below.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<BacktestBarsResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Worker {WorkerName} failed to return backtest chart bars", configuration.Name);
            throw;
        }
    }
}
