/*
 * Validates liquidity-risk proxy requests and derives what each one needs. ValidateRequestDate
 * checks the as-of date and the lookback window. NormalizeProxyDefinition sets the historical
 * adjustment mode, hands the result to FactorRiskDataService, and then rejects asset-class and
 * feed pairs it does not serve. BuildDataSetName turns a normalized definition into a data-set
 * name. LoadTradingSessions lists the dates expected for a proxy, using the injected calendar
 * service when present and generated calendars otherwise. The static helpers share no state, and
 * the instance fields hold injected services.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;
using WELVORO.Data.Loading;
using System.Text.RegularExpressions;
using ProviderCatalog = WELVORO.Api.Services.Resources.ProviderCatalog;

namespace WELVORO.Api.Services;

/// <summary>
/// Loads daily asset and normalized volume history for liquidity-risk proxy diagnostics.
/// Application services may depend on the data-loader abstraction, but deliberately do not
/// instantiate concrete finage, Yahoo, Binance, or cTrader data-provider classes.
/// </summary>
public sealed partial class LiquidityRiskDataService
{
    private readonly WelvoroConfiguration _configuration;
    private readonly IBrokerCredentialService _brokerCredentials;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// When null, LoadTradingSessions builds the calendar for the ProviderCatalog.Rw() asset class
    /// with a UsEquityTradingCalendarGenerator instead.
    /// </summary>
    private readonly TradingCalendarService? _tradingCalendarService;
    /// <summary>
    /// Supplies an IDataLoader for a given proxy definition, so history is loaded through the
    /// abstraction.
    /// </summary>
    private readonly Func<FactorRiskProxyDefinition, IDataLoader> _dailyHistoryLoaderFactory;

    internal static void ValidateRequestDate(DateTime asOfDate, int lookbackDays)
    {
        // A request passes only if the date is of UTC or unspecified kind, at midnight, no later
        // than today's UTC date and in 1990 or later, and the lookback is 5 to 252 days inclusive.
        // For example, a lookback of 4 or a 09:30 time of day throws, while 252 at midnight
        // passes.
        var invalid = asOfDate.Kind == DateTimeKind.Local ||
                      asOfDate.Date > DateTime.UtcNow.Date ||
                      asOfDate.Year < 1990 ||
                      asOfDate.TimeOfDay != TimeSpan.Zero ||
                      lookbackDays < 5 ||
                      lookbackDays > 252;

        if (invalid)
        {
            throw new ArgumentException(ProviderCatalog.zU());
        }
    }

    internal static FactorRiskProxyDefinition NormalizeProxyDefinition(FactorRiskProxyDefinition definition)
    {
        // The adjustment mode is picked by a case-insensitive asset-class match before delegating,
        // so the shared normalizer receives it already set.
        var normalized = FactorRiskDataService.NormalizeProxyDefinition(
            definition with
            {
                HistoricalAdjustmentMode = string.Equals(
                    definition.AssetClass,
                    ProviderCatalog.Rw(),
                    StringComparison.OrdinalIgnoreCase)
                    ? ProviderCatalog.rC()
                    : ProviderCatalog.FY()
            },
            false);

        // From here on, asset class and feed are compared by exact equality on the normalized
        // values, so a value that differs only in case from a ProviderCatalog value does not
        // match.
        if (normalized.AssetClass == ProviderCatalog.Ut())
        {
            throw new NotSupportedException(ProviderCatalog.zu());
        }

        if (normalized.AssetClass == ProviderCatalog.zn())
        {
            throw new NotSupportedException(ProviderCatalog.zV());
        }

        var dataFeedId = normalized.DataFeedId;
        // Only two feeds are accepted for the Rw() class and three for the ud() class; any other
        // asset class passes this check unchanged.
        var unsupportedFeed =
            (normalized.AssetClass == ProviderCatalog.Rw() &&
             dataFeedId != ProviderCatalog.Ff() &&
             dataFeedId != ProviderCatalog.Cp()) ||
            (normalized.AssetClass == ProviderCatalog.ud() &&
             dataFeedId != ProviderCatalog.qo() &&
             dataFeedId != ProviderCatalog.lP() &&
             dataFeedId != ProviderCatalog.fe());
        if (unsupportedFeed)
        {
            throw new NotSupportedException(ProviderCatalog.zv());
        }

        // For the RX() class, the feed must either be a spot-crypto venue according to
        // TradingVenueIds or equal ProviderCatalog.mB().
        if (normalized.AssetClass == ProviderCatalog.RX() &&
            !TradingVenueIds.IsSpotCrypto(normalized.DataFeedId) &&
            normalized.DataFeedId != ProviderCatalog.mB())
        {
            throw new NotSupportedException(ProviderCatalog.zv());
        }

        if (normalized.AssetClass == ProviderCatalog.ud())
        {
            // The returned name is not kept, so only side effects of the call, such as an
            // exception it raises, affect normalization.
            BuildDataSetName(normalized, DateTime.UtcNow.Year);
        }

        return normalized;
    }

    /// <summary>
    /// Rw() names are the ProviderCatalog.zz() prefix plus the upper-cased ticker. ud() names come
    /// from the year overload, using asOf or else the current UTC year. Every other name is the
    /// lower-cased asset class, the provider and the ticker, joined by ProviderCatalog.Dx().
    /// </summary>
    internal static string BuildDataSetName(FactorRiskProxyDefinition definition, DateTime? asOf = null)
    {
        var venue = TradingVenueIds.Normalize(definition.DataFeedId);
        var ticker = FactorRiskDataService.CanonicalInstrumentSymbol(definition).Ticker.ToUpperInvariant();

        if (definition.AssetClass.Equals(ProviderCatalog.Rw(), StringComparison.OrdinalIgnoreCase))
        {
            return ProviderCatalog.zz() + ticker;
        }

        if (definition.AssetClass.Equals(ProviderCatalog.ud(), StringComparison.OrdinalIgnoreCase))
        {
            return BuildDataSetName(definition, (asOf ?? DateTime.UtcNow).Year);
        }

        // When the normalized venue equals ProviderCatalog.fd(), the provider segment comes from
        // CryptoDataPaths, keyed by the feed account id, instead of from the venue.
        var provider = venue == ProviderCatalog.fd()
            ? CryptoDataPaths.GetBinanceProvider(definition.DataFeedAccountId)
            : venue;
        return $"{definition.AssetClass.ToLowerInvariant()}{ProviderCatalog.Dx()}{provider}{ProviderCatalog.Dx()}{ticker}";
    }

    private IEnumerable<DateOnly> LoadTradingSessions(
        FactorRiskProxyDefinition proxy,
        DateTime from,
        DateTime to)
    {
        // Time of day is dropped here; the fallback loop below treats both ends as inclusive.
        var start = DateOnly.FromDateTime(from);
        var end = DateOnly.FromDateTime(to);

        if (proxy.AssetClass == ProviderCatalog.Rw())
        {
            if (_tradingCalendarService is null)
            {
                // Each generated session is dated by the UTC date of its open.
                return from session in new UsEquityTradingCalendarGenerator().Generate(ProviderCatalog.qg(), start, end).Sessions
                       select DateOnly.FromDateTime(session.SessionOpenUtc.UtcDateTime);
            }

            // On the calendar service path, only days flagged as business days are kept.
            return from calendarDay in _tradingCalendarService.GetRange(start, end, ProviderCatalog.qg(), true).Days
                   where calendarDay.IsBusinessDay
                   select calendarDay.Date;
        }

        // The regex matches a ticker that contains C: or ends in -USD, in any case. Such ud()
        // tickers use the rule set that TradingCalendarRuleSets finds for the data feed.
        if (proxy.AssetClass == ProviderCatalog.ud() &&
            Regex.IsMatch(FactorRiskDataService.CanonicalInstrumentSymbol(proxy).Ticker, "(C\\:|-USD$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            TradingCalendarRuleSets tradingCalendarRuleSets = new TradingCalendarRuleSets(
                _configuration.DataFolder, new UsEquityTradingCalendarGenerator());
            return from session in tradingCalendarRuleSets.Find(proxy.DataFeedId).Generate(start, end).Sessions
                   select DateOnly.FromDateTime(session.SessionOpenUtc.UtcDateTime);
        }

        List<DateOnly> sessions = [];
        // This fallback walks each calendar day. RX() keeps every day and the other classes skip
        // weekends, so Friday to Monday yields 4 dates for RX() and 2 otherwise, and a start after
        // the end yields none.
        for (DateOnly day = start; day <= end; day = day.AddDays(1))
        {
            DayOfWeek dayOfWeek = day.DayOfWeek;
            if (proxy.AssetClass == ProviderCatalog.RX() ||
                (dayOfWeek != DayOfWeek.Saturday && dayOfWeek != DayOfWeek.Sunday))
            {
                sessions.Add(day);
            }
        }

        return sessions;
    }
}
