/*
 * Turns factor-risk proxy definitions into a normal form, describes the fixed data catalog, checks
 * whether the data folder's daily bars cover a date range, and loads daily closes into return
 * series with coverage rows. Each public entry point normalizes a proxy first, then resolves its
 * feed symbol and reads bars through _proxyLoaderFactory. That factory is set once in the
 * constructor, so every bar read in this part goes through the same loader choice.
 */
using Backtesting;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Risk;
using WELVORO.Core.Security;
using WELVORO.CTrader.Configuration;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The factor-risk data service's constructor, the proxies' symbols and
/// normalization, the catalog, and the daily return series each proxy's bars on disk give.
/// </summary>
public sealed partial class FactorRiskDataService
{
    public const string BinanceFeedId = LiveBrokerId.Binance;

    /// <summary>Observations a source should hold before its figures are trusted.</summary>
    private const int MinimumRecommendedObservations = 60;

    public FactorRiskDataService(
        WelvoroConfiguration welvoroConfiguration,
        ILoggerFactory loggerFactory,
        IBrokerCredentialService? brokerCredentialService = null,
        CTraderLinkedIdentityStore? ctraderLinkedIdentityStore = null,
        TradingCalendarService? tradingCalendarService = null)
    {
        _welvoroConfiguration = welvoroConfiguration;
        _loggerFactory = loggerFactory;
        _brokerCredentialService = brokerCredentialService!;
        _ctraderLinkedIdentityStore = ctraderLinkedIdentityStore!;
        _tradingCalendarService = tradingCalendarService!;
        // CreateProxyLoader, RunHistoryChecks and LoadSeriesAsync all obtain their loaders through
        // this delegate.
        _proxyLoaderFactory = ResolveProxyLoader;
    }

    /// <summary>The loader of a proxy's bars, as the liquidity data service reads them.</summary>
    internal IDataLoader CreateProxyLoader(FactorRiskProxyDefinition proxy) => _proxyLoaderFactory(proxy);

    /// <summary>The symbol a proxy's data feed reads its ticker as.</summary>
    public static Symbol ResolveSymbol(FactorRiskProxyDefinition proxy) =>
        TradingVenueSymbolResolver.ResolveForDataFeed(proxy.Symbol, proxy.DataFeedId);

    /// <summary>
    /// Returns exactly what ResolveSymbol returns for the proxy.
    /// </summary>
    public static Symbol CanonicalInstrumentSymbol(FactorRiskProxyDefinition proxy) => ResolveSymbol(proxy);

    private static Symbol GetAvailableSymbols(FactorRiskProxyDefinition proxy) => ResolveSymbol(proxy);

    /// <summary>
    /// Trims a proxy and fills what its symbol implies: the feed id in its normal form, the asset
    /// class from the symbol when none is given, the id from the symbol (unless one is required),
    /// the name from the id, and dollars as the quote currency.
    /// </summary>
    public static FactorRiskProxyDefinition NormalizeProxyDefinition(FactorRiskProxyDefinition definition, bool requireId)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var symbol = definition.Symbol?.Trim() ?? string.Empty;
        if (symbol.Length == 0)
            throw new ArgumentException("Factor risk proxy requires a symbol.");
        if (requireId && string.IsNullOrWhiteSpace(definition.Id))
            throw new ArgumentException("Factor risk proxy requires an id.");
        // A feed id that TryNormalize rejects throws an ArgumentException instead of reaching
        // symbol resolution.
        var feed = TradingVenueIds.TryNormalize(definition.DataFeedId, out var normalizedFeed)
            ? normalizedFeed
            : throw new ArgumentException($"Factor risk proxy data feed '{definition.DataFeedId}' is not supported.");
        // The asset class below is resolved from this copy, so ResolveSymbol sees the trimmed
        // symbol and the normalized feed id.
        var normalized = definition with { Symbol = symbol, DataFeedId = feed };
        var assetClass = string.IsNullOrWhiteSpace(definition.AssetClass)
            ? ToAssetClassId(ResolveSymbol(normalized).AssetClass)
            : definition.AssetClass.Trim().ToLowerInvariant();
        // An id built from the symbol is lower-cased, so " SPY " gives "spy"; a given id is only
        // trimmed and keeps its case. The name then falls back to this id.
        var id = string.IsNullOrWhiteSpace(definition.Id) ? symbol.ToLowerInvariant() : definition.Id.Trim();
        return normalized with
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(definition.Name) ? id : definition.Name.Trim(),
            Group = definition.Group?.Trim() ?? string.Empty,
            AssetClass = assetClass,
            DataFeedAccountId = definition.DataFeedAccountId?.Trim() ?? string.Empty,
            HistoricalAdjustmentMode = definition.HistoricalAdjustmentMode?.Trim() ?? string.Empty,
            QuoteCurrency = string.IsNullOrWhiteSpace(definition.QuoteCurrency) ? "USD" : definition.QuoteCurrency.Trim().ToUpperInvariant(),
        };
    }

    /// <summary>A caller's own proxy: it must name its data feed, then is normalized as any other.</summary>
    public static FactorRiskProxyDefinition NormalizeCustomProxy(FactorRiskProxyDefinition proxy, bool requireId)
    {
        ArgumentNullException.ThrowIfNull(proxy);
        // A custom proxy must name its feed explicitly; the shared normalization would otherwise
        // pass the blank id to TryNormalize.
        if (string.IsNullOrWhiteSpace(proxy.DataFeedId))
            throw new ArgumentException("Factor risk custom proxy requires a data feed.");
        return NormalizeProxyDefinition(proxy, requireId);
    }

    /// <summary>
    /// Future maps to the plural "futures" id; any other enum member falls back to its own
    /// lower-cased name.
    /// </summary>
    private static string ToAssetClassId(AssetClass assetClass) => assetClass switch
    {
        AssetClass.Equity => FactorRiskAssetClasses.Equity,
        AssetClass.Crypto => FactorRiskAssetClasses.Crypto,
        AssetClass.Forex => FactorRiskAssetClasses.Forex,
        AssetClass.Future => FactorRiskAssetClasses.Futures,
        _ => assetClass.ToString().ToLowerInvariant(),
    };

    public FactorRiskDataCatalog GetCatalog()
    {
        var provider = TradingVenueIds.Massive;
        var presets = FactorRiskPresets.Presets(provider);
        // First throws when the Massive preset list is empty, so the catalog needs at least one
        // preset.
        var defaultPreset = presets.First();
        return new FactorRiskDataCatalog(
            "/risk/data-core/history-checks",
            provider,
            defaultPreset.Id,
            new FactorRiskModelRequest { PresetId = defaultPreset.Id },
            new FactorRiskSettings(),
            [],
            presets,
            [
                new FactorRiskDataProvider(TradingVenueIds.Massive, "Massive", true, true, "Daily bars of the Massive archive in the data folder."),
                new FactorRiskDataProvider(TradingVenueIds.Alpaca, "Alpaca", true, true, "Daily equity bars downloaded from Alpaca into the data folder."),
            ],
            defaultPreset.Factors,
            "Read-only: series are read from the data folder's bar files and never downloaded here.");
    }

    /// <summary>For each check, whether the data folder holds the named history over the range asked.</summary>
    public List<RiskHistoryCheck> RunHistoryChecks(RiskHistoryPreflightRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Proxies is null || request.Proxies.Count == 0)
            throw new ArgumentException("History checks require at least one proxy.");
        // Without dates, the end is today's UTC date at midnight and the start is one year before
        // that end.
        var endUtc = (request.EndDate ?? DateOnly.FromDateTime(DateTime.UtcNow)).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var startUtc = (request.StartDate ?? DateOnly.FromDateTime(endUtc).AddYears(-1)).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // A start equal to the end is allowed; only a start after the end is refused.
        if (startUtc > endUtc)
            throw new ArgumentException("History check start date must not be after its end date.");
        return request.Proxies.Select(item =>
        {
            var proxy = NormalizeProxyDefinition(item, false);
            var (first, last) = _proxyLoaderFactory(proxy).GetAvailableDateRange(ResolveSymbol(proxy), Timeframe.Daily);
            // The three-day slack lets a range that ends on a Sunday pass when the last bar is the
            // Friday before. A proxy with bars that do not span the range is reported as
            // "partial", and one with no bars as "missing".
            var passed = first is not null && last is not null && first.Value <= startUtc && last.Value >= endUtc.AddDays(-3);
            return new RiskHistoryCheck(
                proxy.Id,
                $"Daily history of {proxy.Symbol} on {proxy.DataFeedId} from {startUtc:yyyy-MM-dd} to {endUtc:yyyy-MM-dd}",
                passed ? "covered" : first is null ? "missing" : "partial",
                passed,
                first is null ? "no daily bars found" : $"daily bars from {first:yyyy-MM-dd} to {last:yyyy-MM-dd}",
                passed ? string.Empty : $"Download daily bars of {proxy.Symbol} from {proxy.DataFeedId} for the range.");
        }).ToList();
    }

    public IReadOnlyList<FactorRiskResearchExampleResponse> GetResearchExamples(string? libraryDir) =>
        FactorRiskResearchExamples.Get(libraryDir);

    /// <summary>
    /// Reads each proxy's daily closes from the data folder over the model's lookback, and turns
    /// them into simple returns over the proxy's trading days; a proxy with no bars has no series.
    /// </summary>
    public async Task<FactorRiskDataResult> LoadSeriesAsync(
        FactorRiskModelRequest model,
        IEnumerable<FactorRiskProxyDefinition> proxies,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Default settings decide the lookback; the model contributes only its PresetId to the
        // coverage rows.
        var settings = new FactorRiskSettings();
        var endUtc = DateTime.UtcNow.Date;
        // Weekends and holidays: about seven calendar days hold five sessions.
        var startUtc = endUtc.AddDays(-(settings.LookbackObservations * 7 / 5 + 14));
        var series = new List<FactorRiskDataSeries>();
        var coverage = new List<FactorRiskDataCoverage>();
        foreach (var item in proxies)
        {
            var proxy = NormalizeProxyDefinition(item, false);
            var closes = new SortedDictionary<DateOnly, decimal>();
            await foreach (var bar in _proxyLoaderFactory(proxy).LoadDailyBarsAsync(ResolveSymbol(proxy), startUtc, endUtc, ct).ConfigureAwait(false))
            {
                // Non-positive closes are skipped. Dates are shifted by the proxy's day offset,
                // and a later bar that lands on the same date overwrites the earlier close.
                if (bar.Close > 0m)
                    closes[DateOnly.FromDateTime(bar.Timestamp).AddDays(proxy.DailyDateOffsetDays ?? 0)] = bar.Close;
            }

            // Any missing count above zero marks the coverage row as "gaps" below, while an empty
            // return list marks it "missing".
            var returns = ComputeDailyReturns(closes, GetTradingDays(proxy, startUtc, endUtc), out var missing);
            // A coverage row is added even for a proxy without bars, so the caller still sees it
            // as "missing" although no series follows.
            coverage.Add(new FactorRiskDataCoverage(
                proxy.DataFeedId,
                model.PresetId ?? string.Empty,
                false,
                "daily",
                returns.Count,
                returns.Count == 0 ? null : returns[0].Date,
                returns.Count == 0 ? null : returns[^1].Date,
                MinimumRecommendedObservations,
                returns.Count == 0 ? "missing" : missing > 0 ? "gaps" : "complete"));
            if (closes.Count == 0)
                continue;
            // Because the dictionary is sorted by date, this is the latest close and its date.
            var last = closes.Last();
            series.Add(new FactorRiskDataSeries(proxy.Id, proxy.Name, proxy.Group, proxy, returns, last.Value, last.Key,
                new FactorRiskProvenance
                {
                    Source = proxy.DataFeedId,
                    SourceId = proxy.Symbol,
                    ReturnBasis = "simple daily close-to-close",
                    RetrievedAtUtc = DateTimeOffset.UtcNow,
                }));
        }

        return new FactorRiskDataResult { Series = series, Coverage = coverage };
    }
}

/// <summary>The asset-class ids that factor-risk proxies and holdings carry.</summary>
public static class FactorRiskAssetClasses
{
    /// <summary>
    /// ToAssetClassId maps the engine's enum to these ids; a class given on a proxy is only
    /// lower-cased and not checked against them.
    /// </summary>
    public const string Equity = "equity";
    public const string Crypto = "crypto";
    public const string Forex = "forex";
    public const string Futures = "futures";
}
