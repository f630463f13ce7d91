/*
 * Handles the teardown side of order management: cancelling pending orders, refreshing and closing
 * open trades, and clearing the manager's state. Cancelling an order releases its margin, drops
 * its expiration, archives the cancelled snapshot and publishes an OrderEvent, and it queues a
 * broker cancellation when broker sync is on. Open trades live in two stores, hedging trades keyed
 * by trade id in _openTrades and netting trades keyed by symbol in _nettingTrades, and the update
 * and close paths handle each store separately. Reset empties the order, trade, account and cache
 * state and turns off the historical quote valuation cache, which
 * EnableHistoricalQuoteValuationCache must switch back on.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
namespace WELVORO.Engine.Execution;
public sealed partial class OrderManager : IOrderExecutionContext
{
    public bool CancelOrder(long orderId, DateTime cancelTime)
    {
        // Ids that are not pending return false and change nothing, so a second cancel of the same
        // id is a no-op.
        if (!_pendingOrders.TryGetValue(orderId, out var v))
            return false;
        // With broker cancel sync on, ResolveBrokerCancelTime may replace the caller's time before
        // the order is cancelled.
        if (_brokerCancelSync)
            cancelTime = ResolveBrokerCancelTime(v, cancelTime);
        ReleaseOrderMargin(v, false);
        _orderExpirations.Remove(orderId);
        // The snapshot returned by Cancel is what gets archived and published, paired with the
        // order's status after cancelling.
        var s = v.Cancel(cancelTime);
        ArchiveOrder(orderId, s);
        SetOrderComment(orderId, StringTable.Ma());
        if (_brokerCancelSync)
            QueueBrokerCancellation(orderId);
        Publish(new OrderEvent(s, v.Status));
        return true;
    }
    public void CancelAllOrders(Symbol symbol, DateTime cancelTime)
    {
        // Each active order for the symbol is cancelled with the same time, and the per-order
        // results are ignored.
        foreach (var t in GetActiveOrders(symbol))
        {
            CancelOrder(t.Id, cancelTime);
        }
    }
    public void UpdateOpenTrades(Symbol symbol, decimal fallbackPrice,
        decimal? bidPrice = null, decimal? askPrice = null)
    {
        // The bid and ask come from ResolveExecutionQuote, given the fallback price and any
        // explicit bid or ask.
        var (bid, ask) = ResolveExecutionQuote(symbol, fallbackPrice, bidPrice, askPrice);
        if (GetAccountingMode(symbol) == PositionAccountingMode.Hedging)
        {
            if (_openTrades.Count == 0)
                return;
            List<KeyValuePair<long, Trade>> list = null;
            // Changed trades are gathered first and written after the loop, so _openTrades is not
            // modified while it is being enumerated.
            foreach (var item in _openTrades)
            {
                long key = item.Key;
                Trade value = item.Value;
                if (!value.Symbol.Equals(symbol))
                    continue;
                // Buy trades are measured against the bid and sell trades against the ask. For
                // example, with bid 1.1000 and ask 1.1002, a buy trade is updated at 1.1000.
                decimal num = (value.Direction == TradeDirection.Buy) ? bid : ask;
                var trade = value.UpdateExtremes(num);
                // A different instance from UpdateExtremes counts as a change. The same reference
                // means there is nothing to store.
                if (!ReferenceEquals(trade, value))
                {
                    (list ?? (list = new List<KeyValuePair<long, Trade>>())).Add(new KeyValuePair<long, Trade>(key, trade));
                }
            }
            if (list == null)
                return;
            foreach (var kvp in list)
            {
                long num2 = kvp.Key;
                Trade item2 = kvp.Value;
                // The old trade is read before it is overwritten, so ReplaceTrade receives both
                // the old and the new instance.
                Trade trade2 = _openTrades[num2];
                _openTrades[num2] = item2;
                ReplaceTrade(trade2, item2);
            }
            return;
        }
        if (_nettingTrades.Count == 0)
            return;
        // Netting mode keeps at most one trade per symbol, so only that entry is updated.
        if (!_nettingTrades.TryGetValue(symbol, out var value2))
            return;
        decimal num3 = (value2.Direction == TradeDirection.Buy) ? bid : ask;
        var trade3 = value2.UpdateExtremes(num3);
        if (!ReferenceEquals(trade3, value2))
        {
            _nettingTrades[symbol] = trade3;
            ReplaceTrade(value2, trade3);
        }
    }
    public void CloseAllOpenTrades(DateTime closeTime, Func<Symbol, decimal> getPriceFunc)
    {
        CloseAllOpenTrades(position => (closeTime, getPriceFunc(position.Symbol)));
    }
    public void CloseAllOpenTrades(Func<Position, (DateTime CloseTime, decimal ClosePrice)> getCloseFunc)
    {
        // The loop runs over a copy, so closing calls can change _openTrades without disturbing
        // the iteration.
        foreach (var hedgeEntry in _openTrades.ToList())
        {
            long tradeId = hedgeEntry.Key;
            var hedge = _positions.GetHedgePosition(tradeId);
            // Trade ids that have no hedge position are skipped and stay in _openTrades.
            if (hedge == null)
                continue;
            // A Position view is built from the hedge so that getCloseFunc receives the same shape
            // for hedging and netting positions.
            var closeView = new Position { Symbol = hedge.Symbol, Quantity = hedge.SignedQuantity, AveragePrice = hedge.EntryPrice };
            var (closeTime, closePrice) = getCloseFunc(closeView);
            // A close price of zero or below leaves the position open. The same rule applies in
            // the netting loop.
            if (closePrice <= 0m)
                continue;
            CloseHedgePosition(hedge, closePrice, closeTime, 0L, null, true, null);
        }
        foreach (var kvp in _nettingTrades.ToList())
        {
            var (symbol, trade) = kvp;
            var position = _positions.GetPosition(symbol);
            var (closeTime, closePrice) = getCloseFunc(position);
            if (closePrice <= 0m)
                continue;
            if (position.IsFlat)
                continue;
            // The negated quantity is passed as the transition's signed quantity. For example, a
            // long position of 3 passes -3.
            decimal newSignedQuantity = -position.Quantity;
            // The commission is computed on the absolute quantity at the close price and time.
            var quote = CalculateCommission(symbol, Math.Abs(position.Quantity), closePrice, position.IsShort, closeTime, 0L, true, StringTable.Ma());
            var transition = NativeEngine.CalculateNettingPositionTransition(
                position.Quantity,
                position.AveragePrice,
                newSignedQuantity,
                closePrice,
                GetLeverage(symbol),
                quote.Quote.SourceAmount,
                GetContractSize(symbol));
            // This amount is converted from the transition's realized PnL and passed to Close as
            // the broker figure.
            decimal? brokerRealizedPnl = ConvertProfitToAccount(symbol, transition.RealizedPnl, closeTime);
            // The position is set to the transition result before PnL is recorded, and the
            // recorded PnL is then used to close the trade.
            _positions.SetPosition(symbol, transition.NewSignedQuantity, transition.NewAveragePrice);
            decimal realizedPnl = RecordRealizedPnl(symbol, transition, Math.Abs(position.Quantity), closePrice, closeTime, quote.AccountAmount);
            var closedTrade = trade.Close(closePrice, closeTime, realizedPnl, 0L, brokerRealizedPnl);
            // The reporting-currency commission from this close is added to whatever commission
            // the closed trade already carries.
            closedTrade = closedTrade with { CommissionReportingCurrency = closedTrade.CommissionReportingCurrency + quote.ReportingAmount };
            ReplaceTrade(trade, closedTrade);
            // The symbol is removed only after the closed trade has replaced the open one. This is
            // safe because the loop iterates a copy.
            _nettingTrades.Remove(symbol);
            InvalidateSymbolState(symbol);
            RecordCommission(symbol, quote.Quote);
            Publish(new TradeEvent(closedTrade));
        }
    }
    public void Reset()
    {
        _submittedOrders.Clear();
        _orderHistory.Clear();
        _pendingOrders.Clear();
        _pendingOrdersBySymbol.Clear();
        _orderFills.Clear();
        _fillHistory.Clear();
        _stopOrders.Clear();
        _limitOrders.Clear();
        _triggeredOrders.Clear();
        _tradeHistory.Clear();
        _nettingTrades.Clear();
        _tradeCommissions.Clear();
        _tradeSwaps.Clear();
        _closedTrades.Clear();
        _closedTradesById.Clear();
        _pendingSwapCharges.Clear();
        _swapChargeHistory.Clear();
        _marginReservations.Clear();
        _marginReservationsBySymbol.Clear();
        _conversionRates.Clear();
        _conversionRateTimes.Clear();
        _brokerCancellationQueue.Clear();
        _balanceHistory.Clear();
        _equityHistory.Clear();
        _marginHistory.Clear();
        _freeMarginHistory.Clear();
        _depositHistory.Clear();
        _withdrawalHistory.Clear();
        _cashflowHistory.Clear();
        _orderRejections.Clear();
        _orderModifications.Clear();
        _orderGroups.Clear();
        _linkedOrders.Clear();
        _linkedOrdersByGroup.Clear();
        _executionHistory.Clear();
        _executionsByOrder.Clear();
        _slippageHistory.Clear();
        _hedgeTradeHistory.Clear();
        _hedgeTradesBySymbol.Clear();
        _hedgeTradeLinks.Clear();
        _openTrades.Clear();
        _lastSessionCheckTime = null;
        _lastPrices.Clear();
        _leverageCache.Clear();
        _contractSizeCache.Clear();
        _symbolInfoCache.Clear();
        _tradingSessionCache.Clear();
        _lastBidPrices.Clear();
        _lastAskPrices.Clear();
        _lastQuoteTimes.Clear();
        _orderExpiryQueue.Clear();
        _tradeExtremes.Clear();
        _tradeExtremeTimes.Clear();
        _lastRejectionReason = null;
        _marginCallActive = false;
        _stopOutActive = false;
        _lastMarginLevel = null;
        _lastMarginRefusal = null;
        _lastAccountingTime = default;
        _accountCurrency = StringTable.z();
        _lastAccountSnapshot = null;
        _lastPortfolioSnapshot = null;
        _accountingRevision = 0UL;
        _lastAccountingObservation = null;
        _lastAccountingObservationRevision = 0UL;
        // With sync off, CancelOrder stops adjusting cancel times and stops queueing broker
        // cancellations until sync is enabled again.
        _brokerCancelSync = false;
        _brokerSessionId = null;
        _brokerAccountId = null;
        _pendingSessionClose = null;
        InvalidateSymbolState(null);
        // Reset also leaves the quote valuation cache disabled and moves its generation counter
        // forward.
        DisableHistoricalQuoteValuationCache();
        _orderExpirations.Clear();
    }

    internal long HistoricalQuoteValuationCacheHits { get; private set; }

    internal long HistoricalQuoteValuationCacheBuilds { get; private set; }

    public void EnableHistoricalQuoteValuationCache(
        Func<Symbol, int> priceKey,
        Func<int, long> priceVersion)
    {
        // Both delegates are required, and a null argument throws before any cache state changes.
        ArgumentNullException.ThrowIfNull(priceKey);
        ArgumentNullException.ThrowIfNull(priceVersion);
        _historicalQuoteCacheEnabled = true;
        _historicalQuotePriceKey = priceKey;
        _historicalQuotePriceVersion = priceVersion;
        // Any existing cache is dropped and the generation is incremented, so the new value
        // differs from any value recorded under the previous delegates.
        _historicalQuoteCache = null;
        _historicalQuoteCacheGeneration++;
    }

    /// <summary>
    /// This mirrors Enable: it clears the delegates and the cache and bumps the generation as well.
    /// </summary>
    private void DisableHistoricalQuoteValuationCache()
    {
        _historicalQuoteCacheEnabled = false;
        _historicalQuotePriceKey = null;
        _historicalQuotePriceVersion = null;
        _historicalQuoteCache = null;
        _historicalQuoteCacheGeneration++;
    }
}
