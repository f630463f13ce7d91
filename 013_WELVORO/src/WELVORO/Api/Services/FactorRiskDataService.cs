/*
 * Chooses a historical data loader for a factor-risk proxy from its data feed, builds the set of
 * trading days for a date range, and turns date-sorted closing prices into daily simple returns.
 * The injected configuration, logger factory and calendar service are shared by the loader and
 * trading-day methods. Return pairs are rejected when a day from the supplied trading-day set
 * falls strictly between them, so the day set must match the proxy's market.
 */
using WELVORO.Alpaca;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Risk;
using WELVORO.CTrader.Configuration;
using WELVORO.Data.Loading;
using WELVORO.Simulation;
using WELVORO.Api.Models;
using WELVORO.Massive;
using WELVORO.PluginSdk;
using App.Conversion;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskDataService
{
    private readonly WelvoroConfiguration _welvoroConfiguration;
    private readonly IBrokerCredentialService _brokerCredentialService;
    private readonly CTraderLinkedIdentityStore _ctraderLinkedIdentityStore;
    private readonly ILoggerFactory _loggerFactory;
    private readonly TradingCalendarService _tradingCalendarService;
    private readonly Func<FactorRiskProxyDefinition, IDataLoader> _proxyLoaderFactory;

    /// <summary>
    /// Checks run in a fixed order: Massive, then spot crypto, then the equity-loader test, and
    /// otherwise a file loader on the feed's historical path, so a Massive feed always gets the
    /// adjusted loader.
    /// </summary>
    private IDataLoader ResolveProxyLoader(FactorRiskProxyDefinition proxy)
    {
        var dataFeedId = proxy.DataFeedId;
        if (dataFeedId == LiveBrokerId.Massive)
        {
            return new MassiveAdjustedDataLoader(
                _welvoroConfiguration.DataFolder,
                _welvoroConfiguration,
                proxy.HistoricalAdjustmentMode,
                _loggerFactory.CreateLogger<MassiveAdjustedDataLoader>());
        }

        if (TradingVenueIds.IsSpotCrypto(dataFeedId))
        {
            // Binance maps to a provider derived from the proxy's account, Hyperliquid to its own
            // id, and any other spot crypto feed to the Alpaca provider.
            return new CryptoDataLoader(
                _welvoroConfiguration.DataFolder,
                _loggerFactory.CreateLogger<CryptoDataLoader>(),
                dataFeedId == LiveBrokerId.Binance
                    ? CryptoDataPaths.GetBinanceProvider(proxy.DataFeedAccountId)
                    : dataFeedId == LiveBrokerId.Hyperliquid
                        ? LiveBrokerId.Hyperliquid
                        : CryptoDataPaths.AlpacaProvider);
        }

        // The decision uses both the feed and the proxy's available symbols.
        if (TradingVenueDataPaths.ShouldUseEquityDataLoader(dataFeedId, GetAvailableSymbols(proxy)))
        {
            return new EquityDataLoader(
                _welvoroConfiguration.DataFolder,
                _loggerFactory.CreateLogger<EquityDataLoader>(),
                TradingVenueDataPaths.ResolveEquityMarketFolders(dataFeedId, _welvoroConfiguration.DataFolder, null));
        }

        return new FileDataLoader(
            _welvoroConfiguration.DataFolder,
            _welvoroConfiguration,
            _loggerFactory.CreateLogger<FileDataLoader>(),
            BacktestDataPaths.ResolveHistoricalDataPath(dataFeedId, proxy.DataFeedAccountId));
    }

    /// <summary>
    /// Dates are the date parts of the given DateTimes, and both ends are included.
    /// </summary>
    private HashSet<DateOnly> GetTradingDays(
        FactorRiskProxyDefinition proxy,
        DateTime startUtc,
        DateTime endUtc)
    {
        var startDate = DateOnly.FromDateTime(startUtc);
        var endDate = DateOnly.FromDateTime(endUtc);
        // Only equity proxies on Massive or Alpaca equities use a session calendar, and both read
        // the Alpaca equities calendar.
        var isUsEquity = proxy.AssetClass == FactorRiskAssetClasses.Equity
            && (proxy.DataFeedId == LiveBrokerId.Massive || proxy.DataFeedId == LiveBrokerId.AlpacaEquities);

        if (isUsEquity)
        {
            if (_tradingCalendarService != null)
            {
                // Only sessions marked globally acceptable count, so other dates in the range are
                // not treated as trading days.
                var range = _tradingCalendarService.GetRange(startDate, endDate, LiveBrokerId.AlpacaEquities, true);
                return
                [
                    ..range.Days
                        .Where(d =>
                            d.AcceptabilityStatus ==
                            TradingCalendarAcceptabilityStatuses.GloballyAcceptable)
                        .Select(d => d.SessionDate)
                ];
            }

            // This path runs only when no calendar service was injected.
            var calendar = new UsEquityTradingCalendarGenerator()
                .Generate(LiveBrokerId.AlpacaEquities, startDate, endDate);
            return [..calendar.Sessions.Select(record => record.SessionDate)];
        }

        var tradingDays = new HashSet<DateOnly>();
        // If start is after end the loop never runs and the set is empty; crypto adds every date,
        // other classes only weekdays.
        for (var date = startDate; date <= endDate; date = date.AddDays(1))
        {
            if (proxy.AssetClass == FactorRiskAssetClasses.Crypto)
            {
                tradingDays.Add(date);
                continue;
            }

            var dayOfWeek = date.DayOfWeek;
            var isWeekend = dayOfWeek == DayOfWeek.Sunday || dayOfWeek == DayOfWeek.Saturday;

            if (!isWeekend)
                tradingDays.Add(date);
        }

        return tradingDays;
    }

    /// <summary>
    /// Walks closes in ascending date order and compares each close with the one before it, so n
    /// closes give at most n−1 observations. For example, 100 on Monday then 102 on Tuesday gives
    /// 0.02 dated Tuesday.
    /// </summary>
    internal static List<FactorRiskObservation> ComputeDailyReturns(
        SortedDictionary<DateOnly, decimal> closesByDate,
        HashSet<DateOnly> tradingDays,
        out int missingObservationCount)
    {
        var observations = new List<FactorRiskObservation>();
        KeyValuePair<DateOnly, decimal>? previousValue = null;
        missingObservationCount = 0;

        foreach (var current in closesByDate)
        {
            if (previousValue is not null)
            {
                var value = previousValue.Value;
                // A trading day strictly between the two dates means a gap: Monday to Wednesday
                // with Tuesday in the set adds one to the missing count and no return.
                if (tradingDays.Any(d => d > value.Key && d < current.Key))
                {
                    missingObservationCount++;
                }
                else
                {
                    var simpleReturn = current.Value / value.Value - 1m;
                    observations.Add(new FactorRiskObservation(
                        current.Key,
                        (double)simpleReturn,
                        value.Key));
                }
            }

            // This moves forward even after a gap, so the next return is measured from this date.
            previousValue = current;
        }

        return observations;
    }
}
