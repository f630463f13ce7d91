/*
 * Checks a live account key against the configured settings, then makes two requests carrying the
 * credential headers and passes both JSON roots, with the current UTC time, to BuildResult.
 */
namespace Backtesting;

using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Services;

// Loads the factor-risk holdings for a live account in two authenticated calls against the
// resolved trading base URL and folds both documents into one result.
internal sealed partial class FactorRiskHoldingsFetcher
{
    public async Task<FactorRiskHoldingsDataResult> FetchAsync(
        string liveAccountKey,
        FactorRiskHoldingsRequest request,
        FactorRiskDataResult shell,
        CancellationToken ct)
    {
        // A mismatch in parsing, broker, settings validity or the case-insensitive comparison with
        // the key rebuilt from the settings throws before any network call.
        if (!LiveAccountKey.TryParse(liveAccountKey, out string broker, out string environment, out _)
            || broker != Localization.Messages.Cp()
            || !_settings.IsValid
            || !string.Equals(liveAccountKey, BuildLiveAccountKey(_settings, environment == Localization.Messages.dD()), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(Localization.Messages.dhj());
        }

        // The same environment test chooses the base URL, so the key and the URL agree.
        string baseUrl = _settings.ResolveTradingBaseUrl(environment == Localization.Messages.dD(), null);
        using HttpClient http = _handler == null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Localization.Messages.BZe()));
        // These are default headers, so both requests send the credentials.
        http.DefaultRequestHeaders.Add(Localization.Messages.dbD(), _settings.ApiKey);
        http.DefaultRequestHeaders.Add(Localization.Messages.dbd(), _settings.ApiSecret);

        using JsonDocument holdings = await GetJsonAsync(http, baseUrl + Localization.Messages.dbc(), ct).ConfigureAwait(false);
        using JsonDocument regime = await GetJsonAsync(http, baseUrl + Localization.Messages.dhK(), ct).ConfigureAwait(false);
        // Both documents are disposed on return, so the result must not keep these JsonElements.
        return BuildResult(liveAccountKey, request, shell, holdings.RootElement, regime.RootElement, DateTime.UtcNow);
    }
}
