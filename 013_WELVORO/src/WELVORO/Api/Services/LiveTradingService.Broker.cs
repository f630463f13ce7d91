/*
 * Checks broker positions against the session's hedging engine and validates stop-loss and
 * take-profit prices before an order is sent. Position lookups first test the session's broker
 * state, then take the session's EngineGate lock to read engine state, so those reads are
 * serialized with other holders of that lock. The order check can replace the caller's stop-loss
 * and take-profit through ref parameters, so callers should use the values left in those
 * arguments. Working out a position's side or broker id tries broker or direct data first and
 * falls back to tracked orders.
 */
using System;
using System.Globalization;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>
    /// Hands back the broker position only when the session has broker position authority, the
    /// symbol is the session's broker symbol, the broker reports positive volume under a matching
    /// symbol name, and the engine holds a nonzero net quantity. Every failed check returns false
    /// with position left null.
    /// </summary>
    private bool TryFindPosition(LiveSessionEntry session, long symbolId, out PositionMeta position)
    {
        position = null;
        if (!HasBrokerPositionAuthority(session))
        {
            return false;
        }

        if (symbolId != session.BrokerSymbolId)
        {
            return false;
        }

        if (!session.BrokerPositions.TryGetValue(symbolId, out var candidate)
            || candidate.VolumeUnits <= 0L)
        {
            return false;
        }

        if (!IsSameBrokerSymbol(candidate.Symbol, GetBrokerSymbolName(session)))
        {
            return false;
        }

        // The engine is read under EngineGate. A broker position is not reported while the engine
        // is flat, that is, while its net quantity is zero.
        lock (session.EngineGate)
        {
            if (TryReadEnginePosition(session, out decimal netQuantity, out _, out _)
                && netQuantity != 0m)
            {
                position = candidate;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// A protection price is excluded from all checks when it is null or its skip flag is set. When
    /// both are excluded, the method returns true without needing digits or a quote.
    /// </summary>
    private bool CheckOrderRequest(
        LiveSessionEntry session,
        long symbolId,
        bool isBuy,
        ref decimal? stopLoss,
        ref decimal? takeProfit,
        bool skipStopLoss,
        bool skipTakeProfit,
        out string failureReason,
        decimal? referenceEntryPrice = null)
    {
        failureReason = String.Empty;
        bool checkStopLoss = stopLoss.HasValue && !skipStopLoss;
        bool checkTakeProfit = takeProfit.HasValue && !skipTakeProfit;
        if (!checkStopLoss && !checkTakeProfit)
        {
            return true;
        }

        // Digits must be known for the symbol and lie in 0 to 18 before any price is examined.
        if (!session.SymbolDigits.TryGetValue(symbolId, out int digits))
        {
            failureReason = $"{Localization.Messages.ProtectionDigitsMissingPrefix()}{symbolId}{Localization.Messages.ProtectionDigitsMissingSuffix()}";
            return false;
        }

        if (digits < 0)
        {
            failureReason = Localization.Messages.ProtectionDigitsNegative();
            return false;
        }

        if (digits > 18)
        {
            failureReason = Localization.Messages.ProtectionDigitsTooLarge();
            return false;
        }

        LiveBrokerPriceContract priceContract = GetPriceContract(session, symbolId);

        if (checkStopLoss)
        {
            if (stopLoss.Value <= 0m)
            {
                failureReason = Localization.Messages.StopLossPrefix()
                                + stopLoss.Value.ToString(CultureInfo.InvariantCulture)
                                + Localization.Messages.PriceNotUsableSuffix();
                return false;
            }

            // An unaligned price gets one alignment attempt. The result is kept only if it passes
            // IsAligned, and it then replaces the caller's stop loss through the ref parameter.
            // Otherwise the error reports the increment that applies at the original price.
            if (!priceContract.IsAligned(stopLoss.Value))
            {
                if (!TryAlignProtectionPrice(session, symbolId, stopLoss.Value, out decimal alignedStopLoss)
                    || !priceContract.IsAligned(alignedStopLoss))
                {
                    decimal increment = priceContract.ResolveIncrement(stopLoss.Value);
                    failureReason = $"{Localization.Messages.StopLossPrefix()}{stopLoss.Value.ToString(CultureInfo.InvariantCulture)}{Localization.Messages.IncrementInfix()}{increment.ToString(CultureInfo.InvariantCulture)}{Localization.Messages.IncrementSuffix()}";
                    return false;
                }

                stopLoss = alignedStopLoss;
            }
        }

        if (checkTakeProfit)
        {
            if (takeProfit.Value <= 0m)
            {
                failureReason = Localization.Messages.TakeProfitPrefix()
                                + takeProfit.Value.ToString(CultureInfo.InvariantCulture)
                                + Localization.Messages.PriceNotUsableSuffix();
                return false;
            }

            // Take profit gets the same alignment handling as stop loss above.
            if (!priceContract.IsAligned(takeProfit.Value))
            {
                if (!TryAlignProtectionPrice(session, symbolId, takeProfit.Value, out decimal alignedTakeProfit)
                    || !priceContract.IsAligned(alignedTakeProfit))
                {
                    decimal increment = priceContract.ResolveIncrement(takeProfit.Value);
                    failureReason = $"{Localization.Messages.TakeProfitPrefix()}{takeProfit.Value.ToString(CultureInfo.InvariantCulture)}{Localization.Messages.IncrementInfix()}{increment.ToString(CultureInfo.InvariantCulture)}{Localization.Messages.IncrementSuffix()}";
                    return false;
                }

                takeProfit = alignedTakeProfit;
            }
        }

        decimal bid;
        decimal ask;
        // A positive reference entry price stands in for both bid and ask, so the checks run
        // against the intended entry rather than the live quote. A null value fails this lifted
        // comparison, as does a zero or negative one, and the live quote is read instead.
        if (referenceEntryPrice > 0m)
        {
            bid = ask = referenceEntryPrice.Value;
        }
        else if (!TryReadBidAsk(session, symbolId, out bid, out ask))
        {
            failureReason = Localization.Messages.QuoteUnavailable();
            return false;
        }

        // All limits are strict. For a buy, stop loss must be below the bid and take profit above
        // it. For a sell, stop loss must be above the ask and take profit below it. For example, a
        // buy with bid 100 rejects a stop of 100 and accepts 99.5.
        if (checkStopLoss)
        {
            if (isBuy)
            {
                if (stopLoss.Value >= bid)
                {
                    failureReason = Localization.Messages.BuyStopLossPrefix() + bid.ToString(CultureInfo.InvariantCulture) + Localization.Messages.PriceSuffix();
                    return false;
                }
            }
            else if (stopLoss.Value <= ask)
            {
                failureReason = Localization.Messages.SellStopLossPrefix() + ask.ToString(CultureInfo.InvariantCulture) + Localization.Messages.PriceSuffix();
                return false;
            }
        }

        if (checkTakeProfit)
        {
            if (isBuy)
            {
                if (takeProfit.Value <= bid)
                {
                    failureReason = Localization.Messages.BuyTakeProfitPrefix() + bid.ToString(CultureInfo.InvariantCulture) + Localization.Messages.PriceSuffix();
                    return false;
                }
            }
            else if (takeProfit.Value >= ask)
            {
                failureReason = Localization.Messages.SellTakeProfitPrefix() + ask.ToString(CultureInfo.InvariantCulture) + Localization.Messages.PriceSuffix();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The side text on the position DTO wins when present, and any value other than the localized
    /// sell label counts as buy. Otherwise the side comes from tracked orders. When neither source
    /// is available it returns false and isBuy defaults to true, so isBuy means nothing unless the
    /// result is true.
    /// </summary>
    private static bool CompareSide(LiveSessionEntry session, long positionId, LivePositionDto currentPosition, out bool isBuy)
    {
        string currentSide = currentPosition?.Side;
        if (!string.IsNullOrWhiteSpace(currentSide))
        {
            isBuy = !string.Equals(currentPosition.Side, Localization.Messages.SellSide(), StringComparison.OrdinalIgnoreCase);
            return true;
        }

        // Takes the most recently updated tracked order linked to this position id and maps Short
        // to sell and everything else to buy. An enum name is never blank, so the filter keeps the
        // first match, and no match yields null.
        string orderSide = session.TrackedOrders
            .Where(entry => entry.Value.CTraderPositionId == positionId)
            .OrderByDescending(entry => entry.Value.UpdatedAtUtc)
            .Select(entry => (entry.Value.Side == TradeDirection.Short ? OrderDirection.Sell : OrderDirection.Buy).ToString())
            .FirstOrDefault(side => !string.IsNullOrWhiteSpace(side));
        if (!string.IsNullOrWhiteSpace(orderSide))
        {
            isBuy = !string.Equals(orderSide, OrderDirection.Sell.ToString(), StringComparison.OrdinalIgnoreCase);
            return true;
        }

        isBuy = true;
        return false;
    }

    /// <summary>
    /// A direct hedge-to-broker mapping is used only while that broker position is still open.
    /// Otherwise the id is traced through the engine's hedge position and its tracked entry order.
    /// The result is null when there is no entry order, the symbols differ, or the order is
    /// untracked.
    /// </summary>
    private long? ResolvePositionId(LiveSessionEntry session, Symbol symbol, long hedgePositionId)
    {
        if (session.BrokerPositionIds.TryGetValue(hedgePositionId, out long mappedPositionId)
            && IsBrokerPositionOpen(session, mappedPositionId))
        {
            return mappedPositionId;
        }

        lock (session.EngineGate)
        {
            HedgePosition hedgePosition = session.Engine?.Positions.GetHedgePosition(hedgePositionId);
            if (hedgePosition is null || hedgePosition.EntryOrderId <= 0L)
            {
                return null;
            }

            // Symbols are compared by their provider symbol text, ignoring case.
            if (!string.Equals(
                    hedgePosition.Symbol.ToProviderSymbol().ToString(),
                    symbol.ToProviderSymbol().ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!session.TrackedOrders.TryGetValue(hedgePosition.EntryOrderId, out var entryOrder))
            {
                return null;
            }

            long? positionId = entryOrder.CTraderPositionId;
            // A null or non-positive broker position id fails this test, and so does a closed one.
            if (positionId > 0L && IsBrokerPositionOpen(session, positionId.Value))
            {
                return positionId;
            }
        }

        return null;
    }
}
