/*
 * Gives each factor proxy a sector classification for a requested date. Classify settles any proxy
 * it can locally. It returns null for the rest, which LookupAsync fetches from Massive's ticker
 * reference and passes to ClassifyMassiveTicker. The constructor sets how the API key is read from
 * configuration and uses SectorMappings.Lookup as the sector mapper. A missing key or an error
 * status yields an explanatory classification instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Backtesting;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Risk;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>The classifier's construction and its Massive ticker-detail lookup.</summary>
public sealed partial class FactorRiskSectorClassificationService
{
    /// <summary>The status of a classification that the SIC mapping assigned a sector.</summary>
    public const string StatusClassified = "matched";

    public FactorRiskSectorClassificationService(WelvoroConfiguration config, ILoggerFactory loggerFactory)
    {
        _config = config;
        _loggerFactory = loggerFactory;
        // An unset key resolves to an empty string, which LookupAsync treats as no key.
        _massiveApiKeyResolver = static massive => massive.ApiKey ?? string.Empty;
        _sectorMapper = SectorMappings.Lookup;
    }

    /// <summary>
    /// Each proxy's classification as of the date, keyed by proxy id: a proxy outside the equity
    /// boundary is finished locally, an equity one is looked up in Massive's ticker details.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, FactorRiskSectorClassification>> ClassifyAsync(
        IEnumerable<FactorRiskProxyDefinition> proxies, DateOnly requestedAsOf, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Keys are ordinal, and a proxy id that appears twice keeps only its last classification.
        var result = new Dictionary<string, FactorRiskSectorClassification>(StringComparer.Ordinal);
        foreach (var proxy in proxies)
        {
            // Classify returns null when a network lookup is needed and hands back the symbol to
            // use. Lookups run one proxy at a time.
            result[proxy.Id] = Classify(proxy, requestedAsOf, out var symbol)
                ?? await LookupAsync(symbol, requestedAsOf, ct).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<FactorRiskSectorClassification> LookupAsync(string symbol, DateOnly requestedAsOf, CancellationToken ct)
    {
        // A missing Massive section falls back to a default configuration and its BaseUrl.
        var massive = _config.Massive ?? new MassiveApiConfiguration();
        var apiKey = _massiveApiKeyResolver(massive);
        // Without a key, no request is made and the proxy gets a classification that carries the
        // reason.
        if (string.IsNullOrWhiteSpace(apiKey))
            return Classify(symbol, requestedAsOf, "No Massive API key is configured, so the sector cannot be looked up.");
        // A configured handler is shared, so disposeHandler is false and disposing this per-call
        // client leaves the handler usable.
        using var http = _massiveHandler is null ? new HttpClient() : new HttpClient(_massiveHandler, disposeHandler: false);
        // The symbol and key are URL-escaped and the date goes out as yyyy-MM-dd, so the details
        // are those in force on the requested date.
        using var response = await http.GetAsync(
            $"{massive.BaseUrl.TrimEnd('/')}/v3/reference/tickers/{Uri.EscapeDataString(symbol)}?date={requestedAsOf:yyyy-MM-dd}&apiKey={Uri.EscapeDataString(apiKey)}",
            ct).ConfigureAwait(false);
        // An error status is logged and becomes a classification that names the status code,
        // instead of an exception.
        if (!response.IsSuccessStatusCode)
        {
            _loggerFactory.CreateLogger<FactorRiskSectorClassificationService>().LogWarning("Massive ticker details for {Symbol} answered {Status}", symbol, (int)response.StatusCode);
            return Classify(symbol, requestedAsOf, $"Massive ticker details answered {(int)response.StatusCode}.");
        }

        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);
        // A body without a "results" object makes GetProperty throw.
        var details = document.RootElement.GetProperty("results");
        // Read yields null for an absent field or one that is not a JSON string; for example, a
        // numeric sic_code reads as null.
        string Read(string name) => details.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : null!;
        // The ticker falls back to the requested symbol. The last argument is the lowercase
        // SHA-256 hex of the raw "results" text, so identical details always give the same hash.
        return ClassifyMassiveTicker(new MassiveTickerClassification(
            Read("ticker") ?? symbol, Read("market"), Read("locale"), Read("type"), Read("currency_name"), Read("sic_code"), Read("sic_description"),
            requestedAsOf, DateTimeOffset.UtcNow, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(details.GetRawText())))));
    }
}
