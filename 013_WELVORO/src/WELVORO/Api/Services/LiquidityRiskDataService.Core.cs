using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using WELVORO.Data.Loading;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// The liquidity data service's constructor, the proxy rules the holdings
/// service calls, and the daily bars of a proxy over the sessions before an as-of date.
/// </summary>
public sealed partial class LiquidityRiskDataService
{
    public LiquidityRiskDataService(
        WelvoroConfiguration configuration,
        ILoggerFactory loggerFactory,
        FactorRiskDataService factorRiskDataService,
        IBrokerCredentialService? brokerCredentials = null,
        TradingCalendarService? tradingCalendarService = null)
    {
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _brokerCredentials = brokerCredentials!;
        _tradingCalendarService = tradingCalendarService;
        _dailyHistoryLoaderFactory = factorRiskDataService.CreateProxyLoader;
    }

    /// <summary>Whether a holding's proxy is exchange-traded with volume, so that a liquidity proxy may replace its history.</summary>
    internal static bool GetLiquidityCandidate(FactorRiskProxyDefinition proxy) =>
        string.Equals(proxy.AssetClass, FactorRiskAssetClasses.Equity, StringComparison.OrdinalIgnoreCase)
        || string.Equals(proxy.AssetClass, FactorRiskAssetClasses.Crypto, StringComparison.OrdinalIgnoreCase);

    internal static FactorRiskProxyDefinition NormalizeLiquidityProvider(FactorRiskProxyDefinition proxy) =>
        NormalizeProxyDefinition(proxy);

    /// <summary>A historical source is canonical when it is a venue id in its normal form.</summary>
    internal static bool IsCanonicalFactorRiskHistoricalSource(string source) =>
        TradingVenueIds.TryNormalize(source, out var normalized) && string.Equals(normalized, source, StringComparison.Ordinal);

    /// <summary>The data set name of a proxy whose contracts are listed per year.</summary>
    internal static string BuildDataSetName(FactorRiskProxyDefinition definition, int year)
    {
        var ticker = FactorRiskDataService.CanonicalInstrumentSymbol(definition).Ticker.ToUpperInvariant();
        return $"{definition.AssetClass.ToLowerInvariant()}{ProviderCatalog.Dx()}{TradingVenueIds.Normalize(definition.DataFeedId)}{ProviderCatalog.Dx()}{ticker}{ProviderCatalog.Dx()}{year}";
    }

    /// <summary>
    /// The daily bars of the last <paramref name="sessions"/> trading sessions up to the as-of date
    /// (inclusive), oldest first; a session without a bar is left out.
    /// </summary>
    internal async Task<IReadOnlyList<Bar>> LoadDailyBarsAsync(
        FactorRiskProxyDefinition proxy, DateTime asOf, int sessions, CancellationToken ct)
    {
        // Twice the sessions in calendar days, plus a fortnight, covers weekends and holidays.
        var from = asOf.Date.AddDays(-(sessions * 2 + 14));
        var wanted = LoadTradingSessions(proxy, from, asOf.Date).TakeLast(sessions).ToHashSet();
        var bars = new List<Bar>();
        await foreach (var bar in _dailyHistoryLoaderFactory(proxy)
                           .LoadDailyBarsAsync(FactorRiskDataService.ResolveSymbol(proxy), from, asOf.Date.AddDays(1), ct)
                           .ConfigureAwait(false))
        {
            if (wanted.Contains(DateOnly.FromDateTime(bar.Timestamp)))
                bars.Add(bar);
        }

        return bars.OrderBy(bar => bar.Timestamp).ToList();
    }
}
