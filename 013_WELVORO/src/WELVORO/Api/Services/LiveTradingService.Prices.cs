/*
 * Resolves prices for a live session. A quote is taken first from the session's own chart data and
 * otherwise from the latest spot event held in the shared broker state under the session's broker
 * key. Integer spot prices are scaled to decimals either by pip position or by the cTrader
 * relative conversion, depending on the venue provider. Order pricing runs a time-bounded quote
 * refresh and blocks on it before resolving the price. The file also supplies cached
 * risk-conversion quotes, pip size from symbol metadata, and normalization of JSON-typed
 * parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.CTrader.Api;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// When a side is given and a full bid/ask pair exists, the side-specific price wins. Otherwise
    /// the broker symbol uses the chart's last price, which may itself be null. Any other symbol
    /// uses the shared spot, and the result is null when no usable spot exists.
    /// </summary>
    private decimal? ResolveLastPrice(LiveSessionEntry session, long symbolId, string side = null)
    {
        if (!string.IsNullOrWhiteSpace(side) && TryReadBidAsk(session, symbolId, out decimal bid, out decimal ask))
            return SelectSidePrice(side, bid, ask);

        if (symbolId == session.BrokerSymbolId)
            return session.ChartSession.LastPrice;

        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey) ||
            !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var sharedState) ||
            !sharedState.LatestPositionSpotsBySymbol.TryGetValue(symbolId, out var spot) ||
            !TryGetSpotPrice(session, spot, out decimal spotPrice))
        {
            return null;
        }

        return spotPrice;
    }

    private bool TryReadBidAsk(LiveSessionEntry session, long symbolId, out decimal bid, out decimal ask)
    {
        bid = 0m;
        ask = 0m;
        if (symbolId == session.BrokerSymbolId)
        {
            // Both values are read under BarLock so bid and ask come from the same chart update.
            // If either is missing or not positive, the method falls through to the shared spot.
            lock (session.ChartSession.BarLock)
            {
                if (session.ChartSession.LastBid is decimal lastBid &&
                    session.ChartSession.LastAsk is decimal lastAsk &&
                    lastBid > 0m &&
                    lastAsk > 0m)
                {
                    bid = lastBid;
                    ask = lastAsk;
                    return true;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey) ||
            !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var sharedState) ||
            !sharedState.LatestPositionSpotsBySymbol.TryGetValue(symbolId, out var spot))
        {
            return false;
        }

        // For the session's own symbol on the client that also feeds its market data, a spot that
        // IsSharedSpotFresh rejects is refused. A spot without a timestamp is passed as a null
        // time with acceptance false.
        if (symbolId == session.SymbolId &&
            ReferenceEquals(sharedState.BrokerClient, session.MarketDataClient) &&
            !IsSharedSpotFresh(
                session,
                spot.HasTimestamp ? spot.Timestamp : (long?)null,
                spot.HasTimestamp && IsSpotTimestampAccepted(session, spot.SymbolId, spot.Timestamp)))
        {
            return false;
        }

        return TryConvertSpotPrices(session, spot, out bid, out ask);
    }

    private bool TryConvertSpotPrices(LiveSessionEntry session, ProtoOASpotEvent spot, out decimal bid, out decimal ask)
    {
        bid = 0m;
        ask = 0m;
        // A one-sided spot, a non-positive symbol id or a symbol with no entry in SymbolDigits
        // yields false with bid and ask left at zero.
        bool hasBid = spot.HasBid;
        bool hasAsk = spot.HasAsk;
        if (!hasBid || !hasAsk)
            return false;
        if (spot.SymbolId <= 0)
            return false;
        if (!session.SymbolDigits.TryGetValue(spot.SymbolId, out int pipPosition))
            return false;
        // Without session venue options, they are resolved from the request so the provider id is
        // always available to normalize.
        string providerId = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize((session.BrokerVenueOptions ?? ResolveVenueOptions(session.Request, session.Request.BrokerId, (LiveVenueConnectionOptions)null)).ProviderId);
        // Alpaca, Binance, futures venues, Interactive Brokers and HotForex scale the raw integer
        // by the symbol's pip position. Every other provider falls to the cTrader relative
        // conversion.
        if (WELVORO.Core.LiveBroker.TradingVenueIds.IsAlpaca(providerId) || string.Equals(providerId, WELVORO.Core.LiveBroker.TradingVenueIds.Binance, StringComparison.OrdinalIgnoreCase))
        {
            bid = NativeEngine.ConvertProviderPrice((long)spot.Bid, pipPosition);
            ask = NativeEngine.ConvertProviderPrice((long)spot.Ask, pipPosition);
        }
        else if (WELVORO.Core.LiveBroker.TradingVenueIds.IsFuturesVenue(providerId) ||
                 WELVORO.Core.LiveBroker.TradingVenueIds.IsInteractiveBrokers(providerId) ||
                 string.Equals(providerId, WELVORO.Core.LiveBroker.TradingVenueIds.HotForex, StringComparison.OrdinalIgnoreCase))
        {
            bid = NativeEngine.ConvertProviderPrice((long)spot.Bid, pipPosition);
            ask = NativeEngine.ConvertProviderPrice((long)spot.Ask, pipPosition);
        }
        else
        {
            bid = CTraderClient.ConvertRelativePrice((long)spot.Bid);
            ask = CTraderClient.ConvertRelativePrice((long)spot.Ask);
        }
        // A conversion producing zero or less on either side is treated as no quote.
        if (bid <= 0m)
            return false;
        if (ask <= 0m)
            return false;
        return true;
    }

    private decimal? GetOrderPriceWithTimeout(LiveSessionEntry session, OrderDirection direction)
    {
        try
        {
            // The linked source cancels on session shutdown or after SessionIdleTimeout, whichever
            // comes first. The caller's thread blocks until the refresh ends.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token);
            linkedCts.CancelAfter(SessionIdleTimeout);
            Task.Run(() => RefreshBrokerQuoteAsync(session, linkedCts.Token), linkedCts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.LogWarning(ex, "Broker quote bounded read failed for session {SessionId}", session.Id);
            return null;
        }

        return ResolveOrderPrice(session, direction, DateTime.UtcNow);
    }

    private static WELVORO.Engine.Execution.OrderManager.FixedRiskConversionQuote GetRiskConversionQuote(LiveSessionEntry session, string fromCurrency, string toCurrency, DateTime nowUtc)
    {
        // Identical currencies need no cached rate. For example, "EUR" to "EUR" returns rate 1
        // observed now, labelled "EUR/EUR".
        if (string.Equals(fromCurrency, toCurrency, StringComparison.Ordinal))
            return new WELVORO.Engine.Execution.OrderManager.FixedRiskConversionQuote(1m, nowUtc, fromCurrency + "/" + toCurrency);

        lock (session.RiskConversionLock)
        {
            // The cached rate counts only if it is positive and was observed no more than
            // ConversionStaleAfter before nowUtc. Otherwise null is returned so the caller has no
            // quote.
            if (session.RiskConversionRate is not decimal rate ||
                rate <= 0m ||
                session.RiskConversionObservedAtUtc is not DateTime observedAtUtc ||
                nowUtc - observedAtUtc > ConversionStaleAfter)
            {
                return null;
            }

            return new WELVORO.Engine.Execution.OrderManager.FixedRiskConversionQuote(
                rate,
                observedAtUtc,
                session.RiskConversionSymbol ?? fromCurrency + "/" + toCurrency);
        }
    }

    private static decimal GetPipValue(LiveSessionEntry session)
    {
        if (session.BrokerSymbolDetails is null)
        {
            throw new InvalidOperationException(
                $"Symbol {session.Symbol} has no tradable symbol details. Live trading requires symbol-info-backed pip calculation and order sizing.");
        }

        var details = session.BrokerSymbolDetails;
        // Pip size is 10 to the power of minus PipPosition. For example, PipPosition 4 divides 1
        // four times to give 0.0001. A negative position skips the loop.
        decimal pipValue = 1m;
        for (int i = 0; i < details.PipPosition; i++)
            pipValue /= 10m;

        // The check runs after the loop, so out-of-range metadata still throws. Positions above
        // 18, below 0 or above Digits are rejected.
        if (details.PipPosition > 18 || details.PipPosition < 0 || details.PipPosition > details.Digits)
        {
            throw new InvalidOperationException(
                $"Symbol {session.Symbol} has invalid tradable pip metadata: PipPosition={details.PipPosition}.");
        }

        return pipValue;
    }

    internal static Dictionary<string, object> ConvertJsonParameters(IReadOnlyDictionary<string, object> parameters)
    {
        if (parameters == null)
            return null;

        // Keys become case-insensitive, so keys differing only by case collapse, with the later
        // one overwriting the earlier. Null input returns null.
        var result = new Dictionary<string, object>(parameters.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in parameters)
        {
            object converted = value;
            // Cloned elements stay usable after the source document is disposed. String elements
            // become plain strings, with null mapped to empty. Values of other types are copied as
            // they are.
            if (value is JsonDocument document)
                converted = document.RootElement.Clone();
            else if (value is JsonElement element)
                converted = element.ValueKind == JsonValueKind.String
                    ? element.GetString() ?? string.Empty
                    : element.Clone();

            result[key] = converted;
        }

        return result;
    }
}
