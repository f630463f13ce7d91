/*
 * Settles, flags or restores trades whose close result is still pending, and manages the overrides
 * that let an order go through on a stale risk quote. It also applies a portfolio-driven quantity
 * change to a hedging symbol's open trade. Pending-close records come from SplitTrade or
 * MarkPendingClose with ResultPending set. SettlePendingCloseResult completes them,
 * MarkPendingCloseResultUnavailable flags them, and a flagged trade can still be settled later.
 * The override fields are shared: -1 arms a one-shot pass for the next matching order, a positive
 * value names one order id, and 0 disarms.
 */
using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution
{
    /// <summary>
    /// Manages order lifecycle and simulates trade execution.
    /// Supports both market-style and pending limit/stop orders.
    /// </summary>
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        #region Public Members
        public Trade? SettlePendingCloseResult(
            long tradeId,
            decimal exitPrice,
            DateTime exitTimeUtc,
            decimal? grossProfitAccount,
            decimal commissionCostAccount,
            decimal swapAccount,
            long? exitOrderId = null,
            bool postToCash = true)
        {
            // A zero or negative exit price throws before any lookup, so a bad price never touches
            // state.
            if (exitPrice <= 0)
                throw new ArgumentOutOfRangeException(nameof(exitPrice));
            // Unknown ids return null and change nothing.
            if (!tradeIndexById.TryGetValue(tradeId, out var idx)) return null;

            var existing = trades[idx];
            // Settled trades return null, so a second settle call for the same trade is a no-op.
            if (!existing.ResultPending && !existing.ResultUnavailable) return null;

            // A default time becomes the current UTC time, and a non-UTC kind throws.
            var normalizedExitTimeUtc = NormalizeTimeUtc(exitTimeUtc);
            // An exit earlier than the entry is clamped to the pending exit time already recorded,
            // or to the entry time if there is none.
            if (normalizedExitTimeUtc < existing.EntryTime)
                normalizedExitTimeUtc = existing.ExitTime ?? existing.EntryTime;

            // A gross profit passed by the caller wins. Otherwise the PnL is recomputed natively
            // from entry to exit with a zero commission argument and converted to account currency
            // at the exit time.
            var fullGrossProfitAccount = grossProfitAccount
                ?? ConvertProfitToAccount(
                    existing.Symbol,
                    NativeEngine.CloseHedgePosition(
                        existing.EntryPrice,
                        exitPrice,
                        existing.Quantity,
                        existing.ContractSize,
                        GetLeverage(existing.Symbol),
                        0m,
                        existing.Direction == TradeDirection.Long).RealizedPnl,
                    normalizedExitTimeUtc);

            // The commission and swap passed in are added to what the trade already carried, such
            // as its share from a split, and each is also converted to reporting currency.
            var enrichedTrade = existing with
            {
                ResultPending = false,
                ResultUnavailable = false,
                ExitPrice = exitPrice,
                ExitTime = normalizedExitTimeUtc,
                ExitOrderId = exitOrderId ?? existing.ExitOrderId,
                GrossProfitAccountOverride = fullGrossProfitAccount,
                Commission = existing.Commission + commissionCostAccount,
                CommissionReportingCurrency = existing.CommissionReportingCurrency
                    + ConvertCommissionToReporting(existing.Symbol, commissionCostAccount, normalizedExitTimeUtc),
                Swap = existing.Swap + swapAccount,
                SwapReportingCurrency = existing.SwapReportingCurrency
                    + ConvertAccountAmountToReporting(existing.Symbol, swapAccount, normalizedExitTimeUtc)
            };

            // The cash delta is gross minus commission plus swap: gross 100, commission 3 and swap
            // -2 post 95. With postToCash false, no cash is posted.
            if (postToCash)
                ApplyCashDelta(
                    existing.Symbol,
                    fullGrossProfitAccount - commissionCostAccount + swapAccount);

            // Both records go to FinalizeTrade, cached state for the symbol is invalidated, and
            // only then is the event published.
            FinalizeTrade(existing, enrichedTrade);
            InvalidateSymbolState(existing.Symbol);
            PublishTradeEvent(new TradeEvent(enrichedTrade));
            return enrichedTrade;
        }

        public Trade? MarkPendingCloseResultUnavailable(long tradeId)
        {
            if (!tradeIndexById.TryGetValue(tradeId, out var idx))
                return null;

            var existing = trades[idx];
            // Only still-pending trades qualify. An already unavailable or settled trade returns
            // null.
            if (!existing.ResultPending)
                return null;

            var unavailableTrade = existing with
            {
                ResultPending = false,
                ResultUnavailable = true
            };

            // Unlike settlement, this posts no cash and leaves symbol state alone. The trade stays
            // eligible for SettlePendingCloseResult.
            FinalizeTrade(existing, unavailableTrade);
            PublishTradeEvent(new TradeEvent(unavailableTrade));
            return unavailableTrade;
        }

        public void RestorePendingCloseTrade(Trade trade)
        {
            ArgumentNullException.ThrowIfNull(trade);

            // Only closed trades still waiting for a result can be restored.
            if (!trade.ResultPending || trade.IsOpen)
                throw new ArgumentException("Only a pending close result can be restored.", nameof(trade));

            // A duplicate restore of an id already indexed is ignored.
            if (tradeIndexById.ContainsKey(trade.Id))
                return;

            // Raises the id sequence past the restored id so that later trades do not reuse it.
            Trade.EnsureNextIdAtLeast(trade.Id);
            StoreTrade(trade);
        }

        public void AllowNextStaleRiskQuote(Symbol symbol, OrderDirection direction)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            // Sets the one-shot override: the next order matching this symbol and direction may
            // use the latest risk quote. The sentinel -1 marks it as armed.
            _staleRiskQuoteOverrideSymbol = symbol;
            _staleRiskQuoteOverrideDirection = direction;
            _staleRiskQuoteOverrideOrderId = -1;
        }

        public bool ClearStaleRiskQuoteOverride()
        {
            // Reports whether a one-shot override was still armed. Any per-order override id is
            // cleared as well.
            var wasArmed = _staleRiskQuoteOverrideOrderId == -1;
            _staleRiskQuoteOverrideOrderId = 0;
            _staleRiskQuoteOverrideSymbol = null;
            return wasArmed;
        }

        public RiskQuoteObservation? GetLatestRiskQuote(Symbol symbol)
        {
            RiskQuoteBook? candidate = null;

            // A quarantined quote counts only when both bid and ask are positive.
            if (_quarantinedRiskQuotes.TryGetValue(symbol, out var quarantined)
                && quarantined.Bid > 0
                && quarantined.Ask > 0)
                candidate = quarantined;

            // The live quote replaces the quarantined one only if it is strictly newer, so on
            // equal timestamps the quarantined quote is kept.
            if (_riskQuotes.TryGetValue(symbol, out var live)
                && live.Bid > 0
                && live.Ask > 0
                && (!candidate.HasValue || live.Timestamp > candidate.Value.Timestamp))
                candidate = live;

            if (!candidate.HasValue)
                return null;

            var quote = candidate.Value;
            // The current UTC time is passed along with the quote's own timestamp, bid and ask.
            return new RiskQuoteObservation(quote.Timestamp, quote.Bid, quote.Ask, DateTime.UtcNow);
        }

        public StaleRiskQuoteRefusal? TakeStaleRiskQuoteRefusal(Symbol symbol, long orderId)
        {
            // A refusal is handed out only to the order it was recorded for. Any other order id
            // gets null and leaves it in place.
            if (!_staleRiskRefusals.TryGetValue(symbol, out var refusal) || refusal.OrderId != orderId)
                return null;

            // The key-value overload removes the entry only if it still holds this refusal, so one
            // recorded in the meantime for another order survives.
            _staleRiskRefusals.TryRemove(new KeyValuePair<Symbol, StaleRiskQuoteRefusal>(symbol, refusal));
            return refusal;
        }

        public Order SubmitOrderOverridingStaleRiskQuote(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            // Names this order as the one allowed to use the latest risk quote while SubmitOrder
            // runs. This replaces any armed one-shot override.
            _staleRiskQuoteOverrideOrderId = order.Id;
            try
            {
                return SubmitOrder(order);
            }
            finally
            {
                // The override is reset even when SubmitOrder throws, so it cannot leak to later
                // orders.
                _staleRiskQuoteOverrideOrderId = 0;
            }
        }

        public FixedRiskResendCheck CheckFixedRiskResend(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            // Checks run in order: an order sized by risk without a fixed quantity reports
            // SizedByRisk even if it would reduce the position.
            if (!HasFixedQuantity(order) && UsesRiskSizing(order))
                return FixedRiskResendCheck.SizedByRisk;

            if (!IncreasesExposure(order, null))
                return FixedRiskResendCheck.ReducesPosition;

            return FixedRiskResendCheck.NotRiskSized;
        }

        public static string DescribeRiskQuoteAge(TimeSpan age)
        {
            // A negative age means the quote timestamp is ahead of the clock. For example, -2.34 s
            // gives "2.3s in the future" and 12.06 s gives "12.1s old". The invariant culture
            // keeps the dot separator.
            if (age < TimeSpan.Zero)
            {
                var aheadSeconds = (-age).TotalSeconds;
                return aheadSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s in the future";
            }

            var seconds = age.TotalSeconds;
            return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s old";
        }
        #endregion Public Members

        private bool ApplyPositionDelta(Symbol symbol, Portfolio.Position? oldPosition, decimal signedQuantity, decimal price, DateTime timeUtc)
        {
            // Only an open hedging trade on the symbol can be resized here. Anything else throws.
            if (!_hedgingSymbols.TryGetValue(symbol, out var openTrade) || !openTrade.IsOpen)
                throw new InvalidDataException($"Hedging symbol '{symbol}' across a quantity boundary requires an explicit close or reversal path.");

            EnsureHedgeMatchesPosition(openTrade, oldPosition, symbol);
            var newQuantity = Math.Abs(signedQuantity);

            // Margin is computed for the new signed quantity from a zero prior position, converted
            // to account currency, and the cash impact comes from the difference against the
            // stored margin.
            var nativePositionTransition = NativeEngine.CalculateNettingPositionTransition(
                0m,
                0m,
                signedQuantity,
                price,
                GetLeverage(symbol),
                0m,
                GetContractSize(symbol));
            var previousMargin = _symbolMargins.GetValueOrDefault(symbol);
            var updatedMargin = ConvertProfitToAccount(symbol, nativePositionTransition.RequiredMargin, timeUtc);
            var nativeCashImpact = NativeEngine.CalculateConvertedCashImpact(
                previousMargin,
                updatedMargin,
                0m,
                0m);

            Trade? closedTrade = null;
            Trade remainingTrade;
            // Shrinking splits off the reduced part as a pending-close trade: an open quantity of
            // 5 moving to 3 closes 2. Growing or keeping the size just rewrites the quantity. In
            // both cases the remainder is repriced at the new price.
            if (newQuantity < openTrade.Quantity)
            {
                var split = SplitTrade(openTrade, openTrade.Quantity - newQuantity, timeUtc);
                closedTrade = split.Closed;
                remainingTrade = split.Remaining with { EntryPrice = price, Tag = "portfolio_delta" };
            }
            else
            {
                remainingTrade = openTrade with { Quantity = newQuantity, EntryPrice = price, Tag = "portfolio_delta" };
            }

            ApplyCashDelta(symbol, nativeCashImpact);
            _symbolMargins[symbol] = updatedMargin;
            // Advances the order id counter even though no order object is created here.
            _nextOrderId++;

            positionManager.SetPosition(symbol, signedQuantity, price);
            FinalizeTrade(openTrade, remainingTrade);
            _hedgingSymbols[symbol] = remainingTrade;

            if (closedTrade != null)
            {
                // The split-off part is stored as its own record and counted in the day's trade
                // activity.
                StoreTrade(closedTrade);
                RecordDailyTradeActivity(symbol, timeUtc.Date, null);
            }

            // State is invalidated before any event is published. The closed part is published
            // before the updated open trade.
            InvalidateSymbolState(symbol);

            if (closedTrade != null)
                PublishTradeEvent(new TradeEvent(closedTrade));

            PublishTradeEvent(new TradeEvent(remainingTrade, true));
            return true;
        }

        private static Trade MarkPendingClose(Trade trade, DateTime exitTimeUtc)
        {
            // Clears every exit result field and sets ResultPending, leaving the exit time as the
            // only exit data until settlement.
            return trade with
            {
                ExitTime = exitTimeUtc,
                ExitPrice = null,
                ExitOrderId = null,
                GrossProfitAccountOverride = null,
                ResultPending = true,
                ResultUnavailable = false
            };
        }

        private static (Trade Closed, Trade Remaining) SplitTrade(Trade trade, decimal closeQuantity, DateTime exitTimeUtc)
        {
            // Costs and excursions are shared by quantity. With commission 10 and 2 of 5 closed,
            // the ratio is 0.4: the closed part gets 4 and the remainder 6. A zero trade quantity
            // makes this decimal division throw.
            var ratio = closeQuantity / trade.Quantity;

            var closedTrade = new Trade(trade.Symbol, trade.Direction, trade.EntryTime, trade.EntryPrice, closeQuantity, trade.ContractSize)
            {
                EntryOrderId = trade.EntryOrderId,
                Tag = trade.Tag,
                Commission = trade.Commission * ratio,
                CommissionReportingCurrency = trade.CommissionReportingCurrency * ratio,
                Swap = trade.Swap * ratio,
                SwapReportingCurrency = trade.SwapReportingCurrency * ratio,
                MaxFavorableExcursion = trade.MaxFavorableExcursion * ratio,
                MaxAdverseExcursion = trade.MaxAdverseExcursion * ratio,
                ExitTime = exitTimeUtc,
                ResultPending = true
            };

            // The remainder is computed by subtraction rather than a second ratio, so the two
            // parts always add back to the original amounts.
            var remainingTrade = trade with
            {
                Quantity = trade.Quantity - closeQuantity,
                Commission = trade.Commission - closedTrade.Commission,
                CommissionReportingCurrency = trade.CommissionReportingCurrency - closedTrade.CommissionReportingCurrency,
                Swap = trade.Swap - closedTrade.Swap,
                SwapReportingCurrency = trade.SwapReportingCurrency - closedTrade.SwapReportingCurrency,
                MaxFavorableExcursion = trade.MaxFavorableExcursion - closedTrade.MaxFavorableExcursion,
                MaxAdverseExcursion = trade.MaxAdverseExcursion - closedTrade.MaxAdverseExcursion
            };

            return (closedTrade, remainingTrade);
        }

        private static DateTime NormalizeTimeUtc(DateTime timeUtc)
        {
            // DateTime.UtcNow has Utc kind, so a default input always passes the check below.
            var normalized = timeUtc == default ? DateTime.UtcNow : timeUtc;
            if (normalized.Kind != DateTimeKind.Utc)
                throw new InvalidDataException("Execution timestamps must be UTC.");
            return normalized;
        }

        private void EnsureBarHasSpreadSource(Bar bar, bool skipValidation = false)
        {
            // Validation is skipped in live-only mode, during warm-up, or when the caller asks to
            // skip it.
            var warmingUp = _liveExecutionOnly || (IsWarmingUp?.Invoke() ?? false);
            if (warmingUp || skipValidation)
                return;

            // Only bars whose market and asset class are both forex must carry a spread source.
            if (bar.Symbol.Market != Market.Forex)
                return;

            if (bar.Symbol.AssetClass != AssetClass.Forex)
                return;

            if (bar.SourceBidAsk.HasValue)
                return;

            // Bars without bid/ask are accepted only with a fixed-price spread model and a
            // positive fixed spread.
            if (GetExecutionSpreadModel(bar.Symbol) == ExecutionSpreadModel.FixedPrice && GetFixedSpread(bar.Symbol) > 0)
                return;

            throw new InvalidDataException(
                $"Bar for '{bar.Symbol}' has no bid/ask source data and no positive fixed spread is configured."
                + " Provide bid/ask data or configure a fixed price spread.");
        }

        private bool TryGetStaleRiskOverridePrice(Order order, out decimal price, out RiskQuoteObservation? quote)
        {
            price = 0m;
            quote = null;

            // The one-shot path needs the armed sentinel plus a symbol and direction match. The
            // per-order path needs a positive id equal to the order's id.
            var allowNext = _staleRiskQuoteOverrideOrderId == -1
                && order.Symbol.Equals(_staleRiskQuoteOverrideSymbol)
                && order.Direction == _staleRiskQuoteOverrideDirection;

            var allowed = allowNext
                || (_staleRiskQuoteOverrideOrderId > 0 && _staleRiskQuoteOverrideOrderId == order.Id);
            if (!allowed)
                return false;

            var latest = GetLatestRiskQuote(order.Symbol);
            // With no usable quote the override is not consumed, so an armed one-shot stays armed.
            if (latest is null)
                return false;

            if (allowNext)
            {
                // A one-shot override is disarmed on first use. A per-order override stays until
                // SubmitOrderOverridingStaleRiskQuote resets it.
                _staleRiskQuoteOverrideOrderId = 0;
                _staleRiskQuoteOverrideSymbol = null;
            }

            quote = latest;
            price = latest.PriceFor(order.Direction);
            return true;
        }

        private void RecordStaleRiskRefusal(Order order)
        {
            // Keeps at most one refusal per symbol, and a newer refusal overwrites the previous
            // one.
            _staleRiskRefusals[order.Symbol] = new StaleRiskQuoteRefusal(order.Id, DateTime.UtcNow, GetLatestRiskQuote(order.Symbol));
        }

        /// <summary>
        /// Static, so a single set is shared by every OrderManager instance.
        /// </summary>
        private static readonly HashSet<long> _cancelledOrderIds = new();

        /// <summary>
        /// Fixed five-second age, shared by all instances.
        /// </summary>
        private static readonly TimeSpan _staleRiskQuoteRefusalAge = TimeSpan.FromSeconds(5);

        private static decimal ApplySpreadSlippage(bool dynamicSpread, ref FillPriceContext context)
        {
            // The native call receives zero as its slippage argument, along with the context's
            // spread model, minimum spread and percent flag.
            var price = NativeEngine.ApplySpreadSlippage(
                context.Price,
                context.Direction,
                0m,
                dynamicSpread,
                context.SpreadModel,
                context.MinSpread,
                context.PriceInPercent);

            // Grid rounding applies only when requested and only to absolute prices, never to
            // percentage prices.
            if (context.RoundToGrid && !context.PriceInPercent)
                return context.PriceGrid.NativeGrid.Round(price);

            return price;
        }
    }
}
