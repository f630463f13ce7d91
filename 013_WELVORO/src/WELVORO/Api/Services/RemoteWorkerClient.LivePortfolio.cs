/*
 * Fetches live portfolio, history, chart bar and order estimate data from a remote worker through
 * the shared _http client, with one GET per method. Each method builds a relative URL from
 * Localization.Messages pieces and its arguments. A 404 returns null, and EnsureSuccessStatusCode
 * throws for any other non-success status. A successful body is deserialized with
 * WelvoroJsonSerializer using ReadJsonOptions. Any exception, including cancellation, is logged
 * with the configuration name and rethrown unchanged, so callers must handle both a null result
 * and an exception.
 */
using System.Globalization;
using System.Net;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    public async Task<LivePortfolioStatusResponse?> GetLivePortfolioAsync(string path, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(Localization.Messages.Elk() + path, ct);
            // A 404 comes back as null rather than an exception, so callers can tell a missing
            // resource apart from a failed request.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<LivePortfolioStatusResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            // The bare throw after logging keeps the original exception and stack trace, and the
            // log entry carries configuration.Name so a failure can be tied to one worker.
            logger.LogError(ex, Localization.Messages.ElL(), new object[] { configuration.Name });
            throw;
        }
    }

    public async Task<BrokerHistoryResponse?> GetHistoryAsync(
        string symbol, DateTime? startDate, DateTime? endDate, int loadNumberFinished, bool loadAll, CancellationToken ct)
    {
        try
        {
            // The start and end dates, the finished-load count and loadAll are all passed to
            // BuildDateQuery along with the symbol path.
            var url = BuildDateQuery(Localization.Messages.ELn() + symbol + Localization.Messages.ElD(), startDate, endDate, loadNumberFinished, loadAll);
            using var response = await _http.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<BrokerHistoryResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Localization.Messages.Ell(), new object[] { configuration.Name });
            throw;
        }
    }

    public async Task<LiveSessionChartBarsResponse?> GetChartBarsAsync(
        string symbol, string chartSymbol, DateTime? since, int barCount, CancellationToken ct)
    {
        try
        {
            string url = BuildDateQuery(Localization.Messages.ELn() + symbol + Localization.Messages.ElE(), since, null, barCount);
            // The chart symbol is added only when it has visible text, and it is escaped so
            // characters such as & or spaces cannot break the query.
            if (!string.IsNullOrWhiteSpace(chartSymbol))
                url += Localization.Messages.ElM() + Uri.EscapeDataString(chartSymbol);
            using var response = await _http.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<LiveSessionChartBarsResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Localization.Messages.Elm(), new object[] { configuration.Name });
            throw;
        }
    }

    public async Task<LiveOrderEstimateResponse?> EstimateOrderAsync(
        string key, decimal lots, CancellationToken ct)
    {
        try
        {
            // String.Format runs with the invariant culture, so lots is written the same way
            // whatever the current culture is.
            string query = string.Format(CultureInfo.InvariantCulture, Localization.Messages.ELH(), (object)Uri.EscapeDataString(key), (object)lots);
            using var response = await _http.GetAsync(Localization.Messages.ELn() + key + Localization.Messages.ElN() + query, ct);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return await WelvoroJsonSerializer.ReadFromJsonAsync<LiveOrderEstimateResponse>(response.Content, ReadJsonOptions, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Localization.Messages.Elp(), new object[] { configuration.Name });
            throw;
        }
    }
}
