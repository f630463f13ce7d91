using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Per-symbol execution accounting state. Each symbol is mapped to an execution account
/// with its own cash balance and account currency.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Applies a financing adjustment to an open trade's swap. The amount is converted to the
    /// account currency and deposited into the execution account's <c>Cash</c> balance.
    /// </summary>
    public (decimal TradePnL, decimal SwapPnL) ApplyTradeFinancingAdjustment(
        long tradeId,
        long? hedgePositionId,
        Symbol symbol,
        decimal amount,
        DateTime timestamp)
    {
        // The id is checked before the zero-amount shortcut, so a non-positive id throws even when
        // there is nothing to apply.
        if (tradeId <= 0) throw new ArgumentOutOfRangeException(nameof(tradeId));
        // A zero amount returns at once, without looking up the trade, booking cash or raising
        // AccountingStateCommitted.
        if (amount == 0) return new(0m, 0m);

        Trade trade;
        if (hedgePositionId.HasValue)
        {
            // The trade stored under the hedge position id must carry the requested id, or the
            // call fails before anything changes.
            if (!cqz.TryGetValue(hedgePositionId.Value, out trade!) ||
                trade.Id != tradeId)
                throw new InvalidDataException(
                    $"Trade #{tradeId} was not found in the open trades of hedge position #{hedgePositionId.Value}.");
        }
        else
        {
            if (!cpl.TryGetValue(symbol, out trade!) || trade.Id != tradeId)
                throw new InvalidDataException(
                    $"Trade #{tradeId} on {symbol} was not found in the open trades of the direct account position.");
        }

        // A trade that is found but closed, or that is on another symbol, is rejected before any
        // conversion.
        if (!trade.IsOpen || trade.Symbol != symbol)
            throw new InvalidDataException(
                $"Trade #{tradeId} on {symbol} is already closed in the source execution model.");

        decimal profit = ConvertProfitToAccount(symbol, amount, timestamp);
        // The reporting amount is converted from the account amount, not from the source amount.
        decimal reportingProfit = ConvertAccountAmountToReporting(symbol, profit, timestamp);

        var movedTrade = trade with
        {
            Swap                    = trade.Swap + profit,
            SwapReportingCurrency   = trade.SwapReportingCurrency + reportingProfit
        };

        // The trade is copied with a with-expression, so the stored entry still holds the old
        // instance until it is replaced here.
        ReplaceTrade(trade, movedTrade);

        if (hedgePositionId.HasValue)
            cqz[hedgePositionId.Value] = movedTrade;
        else
            cpl[symbol] = movedTrade;

        // Cash is credited only after the trade is replaced, and the commit event is raised last.
        AccumulateCash(symbol, profit);

        AccountingStateCommitted?.Invoke(timestamp);

        // The first value is in the account currency and the second is in the reporting currency.
        return (profit, reportingProfit);
    }

    public string GetExecutionAccountId(Symbol symbol)
    {
        return GetExecutionAccount(symbol).Config.Id;
    }

    public string GetExecutionAccountCurrency(Symbol symbol)
    {
        return GetExecutionAccount(symbol).Config.AccountCurrency;
    }

    /// <summary>
    /// Returns the holdings of a symbol that are entitled to a corporate action: one entry per
    /// hedge position in hedging mode, otherwise the single net position unless it is flat.
    /// </summary>
    public IReadOnlyList<CorporateActionEntitlementPosition> GetCorporateActionEntitlementPositions(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        var contractSize = GetContractSize(symbol);
        if (GetAccountingMode(symbol) == PositionAccountingMode.Hedging)
        {
            // Positions are ordered by id so that entries come out in a fixed order, and ids are
            // formatted with the invariant culture.
            return coz.GetHedgePositions(symbol)
                .OrderBy(hedgePosition => hedgePosition.Id)
                .Select(hedgePosition => new CorporateActionEntitlementPosition(
                    hedgePosition.Id.ToString(CultureInfo.InvariantCulture),
                    hedgePosition.Quantity,
                    contractSize))
                .ToList();
        }

        var position = coz.GetPosition(symbol);
        if (position.IsFlat)
            return Array.Empty<CorporateActionEntitlementPosition>();

        // "net" is the key of the single net position.
        return [new CorporateActionEntitlementPosition("net", position.Quantity, contractSize)];
    }

    /// <summary>
    /// Converts corporate action cash amounts from their source currency into the execution
    /// account currency and the reporting currency without booking them.
    /// </summary>
    public IReadOnlyList<CorporateActionCashAdjustment> PrepareCorporateActionCashAdjustments(
        Symbol symbol,
        string sourceCurrency,
        IReadOnlyList<decimal> sourceAmounts,
        DateTime timestamp)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(sourceAmounts);

        if (string.IsNullOrWhiteSpace(sourceCurrency))
            throw new ArgumentException("A source currency is required.", nameof(sourceCurrency));

        if (timestamp.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("Corporate action cash adjustments require a UTC timestamp.");

        string normalizedSourceCurrency = sourceCurrency.Trim().ToUpperInvariant();
        string accountCurrency = GetExecutionAccount(symbol).Config.AccountCurrency;
        // The result has the same length and order as sourceAmounts, and empty input gives an
        // empty array.
        var adjustments = new CorporateActionCashAdjustment[sourceAmounts.Count];
        decimal totalAccountAmount = 0m;

        for (int i = 0; i < sourceAmounts.Count; i++)
        {
            decimal sourceAmount = sourceAmounts[i];
            decimal accountAmount = ConvertCurrency(normalizedSourceCurrency, accountCurrency, sourceAmount, timestamp);
            // The reporting amount is converted from the account amount.
            decimal reportingAmount = ConvertCurrency(accountCurrency, crv, accountAmount, timestamp);
            // Decimal addition throws OverflowException, so an unrepresentable total fails here
            // before anything is booked.
            totalAccountAmount += accountAmount;
            adjustments[i] = new CorporateActionCashAdjustment(sourceAmount, accountAmount, reportingAmount);
        }

        // Fails with an overflow before anything is booked if the resulting balance is not representable.
        _ = GetExecutionAccount(symbol).Cash + totalAccountAmount;

        return adjustments;
    }

    /// <summary>
    /// Deposits the account-currency total of prepared corporate action cash adjustments
    /// into the execution account's cash balance.
    /// </summary>
    public void CommitCorporateActionCashAdjustments(
        Symbol symbol,
        IReadOnlyList<CorporateActionCashAdjustment> adjustments)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(adjustments);

        decimal totalAccountAmount = 0m;
        foreach (var adjustment in adjustments)
            totalAccountAmount += adjustment.AccountAmount;

        // The same overflow check runs again at commit, because Cash may have changed since
        // preparation.
        _ = GetExecutionAccount(symbol).Cash + totalAccountAmount;

        // A zero total books nothing.
        if (totalAccountAmount != 0m)
            AccumulateCash(symbol, totalAccountAmount);
    }
}
