/*
 * Computes account equity, portfolio cash, margin requirements and margin stop-outs for the order
 * manager by summing per-symbol managers taken from cqi.Values. Open positions and hedge positions
 * come from coz and are split among managers by each manager's Symbols set. Equity for a manager
 * adds cash, hedge unrealized profit and close-price profit converted to the account currency, and
 * the stop-out check compares that equity with required margin. CheckAndApplyStopOut stores its
 * time in cru before any evaluation, and conversions made during that pass receive cru.
 */
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVORO.Engine.Execution
{
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        /// <summary>
        /// Returns the extra margin an order would add: it evaluates the symbol's quantities as
        /// they are now and again with the order's side margin replaced, then takes the difference,
        /// floored at zero.
        /// </summary>
        private decimal GetMarginRequirement(Order order, decimal price)
        {
            var symbol = order.Symbol;
            var isBuy = order.IsBuy;

            if (!TryGetMarginRecalculationMode(symbol, out var mode))
            {
                throw new InvalidOperationException(
                    $"Margin recalculation mode is not supported for symbol '{symbol}'.");
            }

            var quantities = GetQuantities(symbol);
            var currentRequirement = EvaluateQuantities(symbol, quantities);

            // Sums the absolute size of hedges on the order's side; a hedge counts as buy only
            // when its signed quantity is positive, so a zero quantity falls on the sell side but
            // adds nothing.
            var openQuantity = GetHedgePositionsFor(GetPerSymbolOrderManager(symbol))
                .Where(hedge => hedge.Symbol == symbol && (hedge.SignedQuantity > decimal.Zero) == isBuy)
                .Sum(hedge => Math.Abs(hedge.SignedQuantity));

            decimal requirement;

            // Example with 2 lots open on the order's side and an order for 1: this mode prices
            // the whole 0 to 3 range, while the other mode prices only 2 to 3 and adds that to the
            // side's existing margin.
            if (mode == MarginRecalculationMode.RecalculateOnExposureChange)
            {
                requirement = GetMarginRequirement(symbol, decimal.Zero, openQuantity + order.Quantity, price, cru);
            }
            else
            {
                var additionalRequirement = GetMarginRequirement(symbol, openQuantity, openQuantity + order.Quantity, price, cru);
                requirement = quantities.GetMargin(isBuy) + additionalRequirement;
            }

            var projectedQuantities = quantities.WithMargin(isBuy, requirement);
            // Clamping keeps a hedging order, whose projected evaluation can fall below the
            // current one, from returning a negative requirement.
            return Math.Max(decimal.Zero, EvaluateQuantities(symbol, projectedQuantities) - currentRequirement);
        }

        public decimal GetAccountEquity(Func<Symbol, decimal> getCurrentPrice)
        {
            // Runs before reading cqi so the per-symbol managers exist; each manager then supplies
            // its own equity.
            EnsurePerSymbolOrderManagerObjects();
            return cqi.Values.Sum(m => m.GetAccountEquity(coz, GetContractSize, getCurrentPrice));
        }

        public decimal GetAccountEquityUsingClosePrices(Func<Position, decimal> getCurrentClosePrice)
        {
            EnsurePerSymbolOrderManagerObjects();
            return cqi.Values.Sum(
                m => GetAccountEquityUsingClosePrices(m, getCurrentClosePrice));
        }

        public decimal GetAccountEquityUsingClosePrices(Symbol symbol, Func<Position, decimal> getCurrentClosePrice)
        {
            var manager = GetPerSymbolOrderManager(symbol);
            return GetAccountEquity(manager, getCurrentClosePrice);
        }

        private decimal CalculateHedgeUnrealized()
        {
            EnsurePerSymbolOrderManagerObjects();
            return cqi.Values.Sum(m => CalculateHedgeUnrealized(m));
        }

        /// <summary>
        /// Uses the cached hedge value when csi is set and the cache has an entry; otherwise it
        /// sums the stored per-position profit for the manager's positions plus the evaluated state
        /// of each of its symbols.
        /// </summary>
        private decimal CalculateHedgeUnrealized(PerSymbolOrderManager manager)
        {
            if (csi && TryGetHedgeUnrealized(manager, out var cached))
            {
                return cached;
            }

            var total = decimal.Zero;
            foreach (var pos in GetPositionsFor(manager))
            {
                // Every open position of this manager must have an entry here; a missing one stops
                // the calculation with an exception.
                if (!cqm.TryGetValue(pos.Symbol, out var profit))
                    throw new InvalidDataException($"Symbol {pos.Symbol} missing from _pair_unrealized_profit_for_hedge.");
                total += profit;
            }
            foreach (var symbol in manager.Symbols)
            {
                // Symbols without a stored state add nothing.
                if (cqo.TryGetValue(symbol, out var state))
                    total += EvaluateQuantities(symbol, state);
            }
            return total;
        }

        /// <summary>
        /// Values each position and each hedge at the caller's close price, converts that profit
        /// with the time in cru, and lets the native engine combine it with the manager's cash and
        /// its hedge unrealized profit.
        /// </summary>
        private decimal GetAccountEquity(PerSymbolOrderManager manager, Func<Position, decimal> getClosePriceFunc)
        {
            decimal accountProfit = 0;

            foreach (var position in GetPositionsFor(manager))
            {
                accountProfit += ConvertProfitToAccount(position.Symbol, position.GetUnrealizedProfit(getClosePriceFunc(position), GetContractSize(position.Symbol)), cru);
            }

            foreach (var hedge in GetHedgePositionsFor(manager))
            {
                // Wraps the hedge in a temporary Position so the same profit and close-price path
                // serves both kinds.
                var hedgePosition = new Position
                {
                    Symbol = hedge.Symbol,
                    Quantity = hedge.SignedQuantity,
                    AveragePrice = hedge.EntryPrice
                };
                accountProfit += ConvertProfitToAccount(hedgePosition.Symbol, hedgePosition.GetUnrealizedProfit(getClosePriceFunc(hedgePosition), GetContractSize(hedgePosition.Symbol)), cru);
            }

            return NativeEngine.CalculateAccountEquity(manager.Cash, CalculateHedgeUnrealized(manager), accountProfit);
        }

        private NativePortfolioPositionObservation CreatePortfolioPositionObservation(
            int id,
            Symbol symbol,
            decimal signedQuantity,
            decimal referencePrice,
            bool isBuy,
            decimal hedgeUnrealizedPnl,
            DateTime timestamp)
        {
            var accountCurrency = GetPerSymbolOrderManager(symbol).Config.AccountCurrency;

            return new NativePortfolioPositionObservation(
                id,
                signedQuantity,
                hedgeUnrealizedPnl,
                referencePrice,
                GetContractSize(symbol),
                isBuy,
                ResolveCurrencyConversionObservationForEvaluation(GetProfitCurrency(symbol), accountCurrency, timestamp));
        }

        /// <summary>
        /// Equal currency codes, compared ordinally, return the identity route without consulting
        /// the provider; any other pair needs crx to be configured.
        /// </summary>
        private NativeCurrencyConversionObservation ResolveCurrencyConversionObservationForEvaluation(string baseCurrency, string quoteCurrency, DateTime timestamp)
        {
            if (string.Equals(baseCurrency, quoteCurrency, StringComparison.Ordinal))
            {
                return NativeCurrencyConversionObservation.IdentityRoute;
            }

            if (crx is null)
            {
                throw new InvalidOperationException(
                    "A currency conversion observation provider must be configured before requesting a currency conversion.");
            }

            return crx(baseCurrency, quoteCurrency, timestamp);
        }

        private decimal GetAccountEquityUsingClosePrices(PerSymbolOrderManager manager, Func<Position, decimal> getCurrentClosePrice)
        {
            return GetAccountEquity(manager, getCurrentClosePrice);
        }

        /// <summary>
        /// Sums cash over all managers; both quantity lookups are passed as null, and cru is handed
        /// on for conversion.
        /// </summary>
        public decimal GetPortfolioCash(DateTime timestamp)
        {
            EnsurePerSymbolOrderManagerObjects();
            return cqi.Values.Sum(m => m.GetPortfolioCash(
                coz,
                GetContractSize,
                getQuantities: null,
                GetNetOpenQuantity,
                GetAverageEntryPrice,
                getProjectedQuantities: null,
                timestamp,
                cru));
        }

        /// <summary>
        /// The result is a lazy filter, so every enumeration reads open positions from coz again.
        /// </summary>
        private IEnumerable<Position> GetPositionsFor(PerSymbolOrderManager perSymbolOrderManager)
        {
            return coz.GetOpenPositions().Where(position =>
                perSymbolOrderManager.Symbols.Contains(position.Symbol));
        }

        private IEnumerable<HedgePosition> GetHedgePositionsFor(PerSymbolOrderManager perSymbolOrderManager)
        {
            return coz.GetHedgePositions(null).Where(hedge =>
                perSymbolOrderManager.Symbols.Contains(hedge.Symbol));
        }

        /// <summary>
        /// Sets cru to the check time first, so conversions made while computing equity use this
        /// moment.
        /// </summary>
        public bool CheckAndApplyStopOut(DateTime time, Func<Position, decimal> getClosePriceFunc)
        {
            ArgumentNullException.ThrowIfNull(getClosePriceFunc);

            cru = time;
            EnsurePerSymbolOrderManagerObjects();

            bool stopOutTriggered = false;
            foreach (var perSymbolOrderManager in cqi.Values)
            {
                // The non-short-circuit |= makes every manager get checked even after an earlier
                // one has triggered.
                stopOutTriggered |= CheckAndApplyStopOut(
                    perSymbolOrderManager,
                    perSymbolOrderManager.Config.StopOutLevelPct,
                    perSymbolOrderManager.Config.MarginLiquidationPolicy,
                    time,
                    getClosePriceFunc);
            }

            return stopOutTriggered;
        }

        private bool CheckAndApplyStopOut(
            PerSymbolOrderManager perSymbolOrderManager,
            decimal? stopOutLevelPct,
            MarginLiquidationPolicy marginLiquidationPolicy,
            DateTime time,
            Func<Position, decimal> getClosePriceFunc)
        {
            // A null stop-out level turns the check off for this manager and returns false.
            if (stopOutLevelPct is decimal stopOutLevel)
            {
                // A manager without positions or hedges returns false before its policy is
                // checked, so an unsupported policy throws only when something is open.
                if (!HasOpenPositions(perSymbolOrderManager))
                {
                    return false;
                }

                bool isSupportedPolicy = marginLiquidationPolicy is MarginLiquidationPolicy.ProportionalContractLiquidation or MarginLiquidationPolicy.FullPositionLiquidation;
                if (!isSupportedPolicy)
                {
                    throw new InvalidOperationException(
                        $"Unsupported margin liquidation policy '{marginLiquidationPolicy}'.");
                }

                bool triggered = false;

                // Each pass recomputes equity and margin after the previous liquidation, so
                // liquidation continues until the native check clears or nothing is left open.
                while (true)
                {
                    // Use close price so account equity is current when evaluating stop-out.
                    var accountEquity = GetAccountEquity(perSymbolOrderManager, getClosePriceFunc);
                    var requiredMargin = GetRequiredMargin(perSymbolOrderManager);

                    if (!NativeEngine.IsMarginStopOutTriggered(accountEquity, requiredMargin, stopOutLevel))
                    {
                        return triggered;
                    }

                    // Both flags are set before liquidation, so the manager stays marked as
                    // stopped out even when a later pass finds the margin restored.
                    triggered = true;
                    crq = true;
                    perSymbolOrderManager.StoppedOut = true;

                    ApplyMarginStopOutState(
                        perSymbolOrderManager,
                        marginLiquidationPolicy,
                        accountEquity,
                        requiredMargin,
                        stopOutLevel,
                        time,
                        getClosePriceFunc);

                    // With nothing left open there is nothing more to liquidate, so the loop ends
                    // here even if equity still sits below the stop-out level.
                    if (!HasOpenPositions(perSymbolOrderManager))
                    {
                        return triggered;
                    }
                }
            }

            return false;
        }

        private bool HasOpenPositions(PerSymbolOrderManager perSymbolOrderManager)
        {
            // Counts hedge positions as well as normal ones, so a manager holding only hedges is
            // still open.
            return GetPositionsFor(perSymbolOrderManager).Any() || GetHedgePositionsFor(perSymbolOrderManager).Any();
        }
    }
}
