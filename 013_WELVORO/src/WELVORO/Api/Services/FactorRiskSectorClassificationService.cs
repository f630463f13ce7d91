/*
 * Turns risk-factor proxies and Massive ticker details into sector classifications. The proxy
 * overload screens each proxy first: it returns a finished result for non-equity, non-USD,
 * unsupported-venue or malformed symbols, and null when the normalized symbol should go on to a
 * Massive lookup. ClassifyMassiveTicker then maps the returned reference data, keeping its
 * retrieval time, hash and raw SIC. It assigns a sector only for a US, USD, common-stock listing
 * whose four-digit SIC resolves in SectorMappings.
 */
using System.Net.Http;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Massive.Models;
using Backtesting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Classifies equity proxies with the operator's Massive ticker-detail entitlement.
/// The SIC mapping is explicit broad coverage; every raw SIC, retrieval time and
/// response hash is retained. It is not GICS licensed data.
/// </summary>
public sealed partial class FactorRiskSectorClassificationService : IDisposable
{
    public const string Taxonomy = "WELVORO SIC sector mapping (not GICS)";
    public const string MappingVersion = "welvoro-sic-sectors-v1";
    private readonly WelvoroConfiguration _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly HttpMessageHandler? _massiveHandler;
    private readonly Func<MassiveApiConfiguration, string> _massiveApiKeyResolver;
    private readonly SectorMapper _sectorMapper;
    private bool _disposed;

    internal static WELVORO.Core.Risk.FactorRiskSectorClassification ClassifyMassiveTicker(MassiveTickerClassification result)
    {
        // Starts from the shared base result with an empty reason and copies provenance from the
        // response, so every outcome returned below carries the same source fields.
        var classification = Classify(result.Ticker, result.RequestedAsOf, "") with
        {
            RetrievedAtUtc = result.RetrievedAtUtc,
            SourceHash = result.SourceHash,
            SicCode = result.SicCode,
            SicDescription = result.SicDescription,
            MetadataBasis = Resources.ProviderCatalog.vP()
        };
        // All three checks ignore case, so Stocks, US and USD pass; anything else falls through to
        // the unclassified result at the end.
        if (string.Equals(result.Market, "stocks", StringComparison.OrdinalIgnoreCase)
            && string.Equals(result.Locale, "us", StringComparison.OrdinalIgnoreCase)
            && string.Equals(result.CurrencyName, "usd", StringComparison.OrdinalIgnoreCase))
        {
            // This check is ordinal, so a lowercase type such as cs is treated as not common
            // stock.
            if (!string.Equals(result.Type, "CS", StringComparison.Ordinal))
                return classification with { Reason = "Massive identifies the reference as neither a stocks listing nor a primary common stock." };
            // Exactly four ASCII digits are required: 3571 passes, while 357, 35A1 or a null code
            // are rejected before any lookup.
            if (result.SicCode is not { Length: 4 } || !result.SicCode.All(char.IsAsciiDigit))
                return classification with { Reason = "Massive omitted or returned an invalid SIC code, so the sector is not silently assigned." };
            var section = SectorMappings.Lookup(result.SicCode);
            if (section is null) return classification with { Reason = "The retrieved SIC code is outside the v1 sector-model boundary." };
            return classification with
            {
                Status = "matched", SectorId = section.Value.Item1, SectorName = section.Value.Item2,
                Reason = "Eleven-sector v1 assigns this equity by its primary SIC division."
            };
        }
        return classification with
        {
            Status = "unclassified", SectorId = "unclassified", SectorName = "Unclassified reference asset",
            Reason = "The sector-model v1 boundary is a US-locale, US-dollar-reporting universe."
        };
    }

    /// <summary>
    /// Returns null only when the proxy is a USD equity on the Alpaca or Massive venue with a
    /// usable symbol; the out symbol then holds the venue-normalized form for the lookup.
    /// </summary>
    private static WELVORO.Core.Risk.FactorRiskSectorClassification? Classify(FactorRiskProxyDefinition proxy, DateOnly requestedAsOf, out string symbol)
    {
        // A null symbol becomes empty, which the equity path later rejects by length.
        symbol = proxy.Symbol?.Trim() ?? "";
        if (string.Equals(proxy.AssetClass, "equity", StringComparison.OrdinalIgnoreCase)
            && string.Equals(proxy.QuoteCurrency, "USD", StringComparison.OrdinalIgnoreCase))
        {
            var venue = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize(proxy.DataFeedId);
            var supportedVenue = venue == TradingVenueIds.Alpaca || venue == TradingVenueIds.Massive;
            if (!supportedVenue)
                return Classify(symbol, requestedAsOf, Resources.ProviderCatalog.vu())
                    with { Provider = "", Taxonomy = "", MappingVersion = "" };
            symbol = venue == TradingVenueIds.Alpaca
                ? TradingVenueSymbolResolver.NormalizeAlpacaSymbol(symbol, "").ToUpperInvariant()
                : TradingVenueSymbolResolver.NormalizeMassiveReferenceSymbol(symbol);

            // Symbols of zero or more than 64 characters, or with an unsupported character, are
            // rejected with provider, taxonomy and mapping version cleared.
            var invalidLength = symbol.Length is 0 or > 64;
            if (invalidLength || symbol.Any(IsUnsupportedSymbolCharacter))
                return Classify(symbol, requestedAsOf, Resources.ProviderCatalog.vV())
                    with { Provider = "", Taxonomy = "", MappingVersion = "" };
            return null;
        }
        return Classify(symbol, requestedAsOf, "Risk-factor proxy is an opaque non-equity reference symbol; Massive SIC classification is outside its asset boundary.")
            with { Status = "unclassified", SectorId = "unclassified", SectorName = "Unclassified reference asset",
                   Provider = "", Taxonomy = "", MappingVersion = "" };
    }
}
