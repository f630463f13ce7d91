/*
 * Turns broker spot quotes and stored rates into account-currency figures for live sessions, and
 * works out account identity and order routing. ApplyConversionRate writes rates into the shared
 * broker state under a "CURRENCY/ACCOUNTCURRENCY" label. ResolveConvertedAmount builds the same
 * label and asks GetConversionRate, which first tries a symbol route read from the latest spot and
 * then falls back to the stored rate. TryGetQuotePrices decodes raw spot bid and ask, using
 * per-symbol digits for some venues and cTrader relative prices for the rest. GetAccountIdentity
 * prefers remote status over the locally built key, and FindOrderRoute prefers a session that is
 * tracking the order as active.
 */
using System.Globalization;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using WELVORO.Engine.Native;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Stores a rate for the session's account currency. When no state is passed in, it is looked
    /// up by the session's shared key. Non-positive rates, blank currencies and missing state are
    /// ignored silently, and a repeated label overwrites the earlier rate.
    /// </summary>
    private void ApplyConversionRate(LiveSessionEntry session, string? currency, decimal rate, PositionKey? shared = null)
    {
        if (rate <= 0m)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(currency) || string.IsNullOrWhiteSpace(session.BrokerAccountCurrency))
        {
            return;
        }

        if (shared is null)
        {
            if (string.IsNullOrWhiteSpace(session.SharedBrokerKey))
            {
                return;
            }

            sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out shared);
        }

        if (shared is null)
        {
            return;
        }

        // For example, currency " eur" with account currency "usd" gives "EUR/USD", the same shape
        // ResolveConvertedAmount builds when it reads.
        var label = $"{currency.Trim().ToUpperInvariant()}/{session.BrokerAccountCurrency.Trim().ToUpperInvariant()}";
        shared.AccountConversionRates[label] = rate;
    }

    /// <summary>
    /// With no side, returns the mid price: bid 1.1000 and ask 1.1002 give 1.1001. Otherwise the
    /// side picks the price. Both values are null only when the symbol id, the spot or the decoded
    /// prices are unusable.
    /// </summary>
    private (decimal? Bid, DateTime? Timestamp) ResolveSpotQuote(
        PositionKey shared,
        long symbolId,
        string? side = null)
    {
        if (symbolId <= 0
            || !shared.LatestPositionSpotsBySymbol.TryGetValue(symbolId, out var spot)
            || !TryGetQuotePrices(shared, spot, out var bid, out var ask))
        {
            return (null, null);
        }

        // A spot without a timestamp yields default(DateTime), not null.
        var checkedAt = spot.HasTimestamp
            ? ConvertUnixTimeToUtc(spot.Timestamp).GetValueOrDefault()
            : default;

        if (string.IsNullOrWhiteSpace(side))
        {
            return ((bid + ask) / 2m, checkedAt);
        }

        var directionalRate = ResolveDirectionalPrice(side, bid, ask);
        return (directionalRate, checkedAt);
    }

    private static bool TryGetQuotePrices(
        PositionKey shared,
        ProtoOASpotEvent spot,
        out decimal bid,
        out decimal ask)
    {
        // Zeroed first so every false return leaves both outputs at 0.
        bid = 0m;
        ask = 0m;
        if (spot.SymbolId <= 0 || !spot.HasBid || !spot.HasAsk)
        {
            return false;
        }

        var providerId = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize(shared.ProviderId);
        // These venues send integer prices that are scaled by the symbol's digits, so a symbol
        // with no recorded digits cannot be decoded. All other providers go through cTrader
        // relative-price conversion.
        if (TradingVenueIds.IsAlpaca(providerId)
            || providerId == Resources.ProviderCatalog.RawQuoteVenueId()
            || TradingVenueIds.IsInteractiveBrokers(providerId)
            || string.Equals(providerId, TradingVenueIds.Binance, StringComparison.OrdinalIgnoreCase)
            || string.Equals(providerId, Resources.ProviderCatalog.AltRawQuoteVenueId(), StringComparison.OrdinalIgnoreCase)
            || TradingVenueIds.IsFuturesVenue(providerId))
        {
            if (!shared.SymbolDigits.TryGetValue(spot.SymbolId, out var digits))
            {
                return false;
            }

            bid = NativeEngine.ConvertProviderPrice((long)spot.Bid, digits);
            ask = NativeEngine.ConvertProviderPrice((long)spot.Ask, digits);
        }
        else
        {
            bid = CTraderClient.ConvertRelativePrice((long)spot.Bid);
            ask = CTraderClient.ConvertRelativePrice((long)spot.Ask);
        }

        // A zero or negative result on either side counts as no quote.
        return bid > 0m && ask > 0m;
    }

    /// <summary>
    /// Providers outside the Open API set get the amount back unchanged. Otherwise it returns null
    /// when either currency is unknown, and the unchanged amount when both currencies match.
    /// </summary>
    private decimal? ResolveConvertedAmount(
        PositionKey shared,
        string? profileId,
        string? brokerAccountCurrency,
        decimal accountUnrealizedPnlUsd)
    {
        string accountCurrency;
        // AccountCurrency is read under stateLock, and only this local copy is used afterwards.
        lock (shared.stateLock)
        {
            accountCurrency = shared.AccountCurrency;
        }

        if (!CTraderVenueSupport.IsOpenApiProvider(shared.ProviderId))
        {
            return accountUnrealizedPnlUsd;
        }

        if (string.IsNullOrWhiteSpace(accountCurrency))
        {
            return null;
        }

        var quoteCurrency = ResolveAccountLabel(shared, profileId, brokerAccountCurrency);
        if (string.IsNullOrWhiteSpace(quoteCurrency))
        {
            return null;
        }

        if (string.Equals(quoteCurrency, accountCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return accountUnrealizedPnlUsd;
        }

        // The label runs position currency first, then account currency, to match the keys written
        // by ApplyConversionRate.
        var positionLabel = quoteCurrency.Trim().ToUpperInvariant() + "/" + accountCurrency.Trim().ToUpperInvariant();
        var conversionRate = GetConversionRate(shared, positionLabel);
        return ConvertAmount(accountUnrealizedPnlUsd, quoteCurrency, accountCurrency, conversionRate);
    }

    /// <summary>
    /// A route in accountFlags overrides stored rates. Item1 is the symbol id and Item2 selects the
    /// inverse: an ask of 1.25 gives 1 / 1.25 = 0.8, otherwise the bid is used as is. If a route
    /// exists but its spot or price is missing, the result is null and the stored rates are never
    /// consulted.
    /// </summary>
    private decimal? GetConversionRate(PositionKey shared, string positionLabel)
    {
        if (shared.accountFlags.TryGetValue(positionLabel, out var route))
        {
            if (!shared.LatestPositionSpotsBySymbol.TryGetValue(route.Item1, out var spot))
            {
                return null;
            }

            if (route.Item2 && spot.HasAsk && spot.Ask > 0)
            {
                return 1m / CTraderClient.ConvertRelativePrice((long)spot.Ask);
            }

            if (!route.Item2 && spot.HasBid && spot.Bid > 0)
            {
                return CTraderClient.ConvertRelativePrice((long)spot.Bid);
            }

            return null;
        }

        // A simulation account with no active sessions yields no rate, even when one is stored.
        if (shared.ProviderId == TradingVenueIds.Simulation)
        {
            lock (shared.stateLock)
            {
                if (CountActiveSessions(shared) == 0)
                {
                    return null;
                }
            }
        }

        if (shared.AccountConversionRates.TryGetValue(positionLabel, out var rate) && rate > 0m)
        {
            return rate;
        }

        return null;
    }

    /// <summary>
    /// Built from BuildAccountKey, with IsDemo as the inverse of IsLive. A null build returns null
    /// even for remote sessions.
    /// </summary>
    private (string Key, bool IsDemo, string ProviderId, string AccountId, long NumericAccountId, string? AccountCode)? GetAccountIdentity(LiveSessionEntry session)
    {
        // BuildAccountKey reports whether the account is live; this identity carries whether it is a demo.
        (string Key, bool IsDemo, string ProviderId, string AccountId, long NumericAccountId, string? AccountCode)? fallback = BuildAccountKey(session) is { } built
            ? (built.Key, !built.IsLive, built.BrokerId, built.AccountId, built.NumericAccountId, built.AccountCode)
            : null;
        // Local simulation sessions rebuild the key from the resolved numeric account id, but only
        // when that id is positive.
        if (fallback is { } local
            && !session.IsRemote
            && local.ProviderId == TradingVenueIds.Simulation)
        {
            var resolvedAccountId = ResolveAccountId(session).AccountId;
            if (resolvedAccountId > 0)
            {
                var localAccountId = resolvedAccountId.ToString(CultureInfo.InvariantCulture);
                return (LiveAccountKey.Build(local.ProviderId, local.IsDemo, localAccountId), local.IsDemo, local.ProviderId, localAccountId, resolvedAccountId, local.AccountCode);
            }
        }

        if (fallback is not { } stored || !session.IsRemote)
        {
            return fallback;
        }

        var status = session.RemoteStatus;
        if (status is null)
        {
            return fallback;
        }

        var brokerProviderId = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize(status.BrokerId);
        // The account id comes from BrokerAccountId first, then AccountCode, then a positive
        // numeric AccountId, and finally the stored id.
        var brokerAccountId = status.BrokerAccountId
            ?? status.AccountCode
            ?? (status.AccountId > 0
                ? status.AccountId.ToString(CultureInfo.InvariantCulture)
                : stored.AccountId);
        var isDemo = status.IsDemo ?? stored.IsDemo;
        var sessionKey = LiveAccountKey.Build(brokerProviderId, isDemo, brokerAccountId);

        // NumericAccountId comes from the status as is, even when it is zero.
        return (sessionKey, isDemo, brokerProviderId, brokerAccountId, status.AccountId, status.AccountCode);
    }

    private OrderRoute? FindOrderRoute(
        LiveOrderDto order,
        string? label,
        string? comment,
        string? symbolName)
    {
        var orderId = order.BrokerOrderId.GetValueOrDefault();
        // Only positive order ids are matched. The first session whose tracked kind for this id is
        // active wins.
        var activeSession = sessions.Values.FirstOrDefault(session => orderId > 0
            && session.TrackedOrderKinds.TryGetValue(orderId, out var activeKind)
            && IsOrderActive(activeKind));

        if (activeSession is not null)
        {
            return BuildOrderRoute(activeSession);
        }

        // Each matcher is tried in turn, comment and symbol first, and the first non-null route is
        // returned.
        return MatchOrderByComment(comment, symbolName)
            ?? MatchOrderByLabel(label, comment)
            ?? MatchOrderBySymbol(label, symbolName);
    }
}
