/*
 * Defines the value types OrderManager uses to carry a broker's reported close result,
 * corporate-action inputs and an account snapshot. The close-economics record exposes its amounts
 * through init-only properties, so callers set them only in an object initializer. It also derives
 * a net balance change and a positive commission cost from those amounts.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Close economics reported by the broker for a closed position.
    /// </summary>
    public sealed partial record AuthoritativeBrokerCloseEconomics
    {
        public decimal GrossProfit
        {
            get => _grossProfit;
            init => _grossProfit = value;
        }

        /// <summary>
        /// Adjustments are added to GrossProfit, so costs arrive negative: gross 100, commission
        /// -3, swap -1 and fee -0.5 give NetBalanceChange 95.5 and CommissionCost 3.5.
        /// </summary>
        public decimal CommissionAdjustment
        {
            get => _commissionAdjustment;
            init => _commissionAdjustment = value;
        }

        public decimal SwapAdjustment
        {
            get => _swapAdjustment;
            init => _swapAdjustment = value;
        }

        public decimal PnlConversionFeeAdjustment
        {
            get => _pnlConversionFeeAdjustment;
            init => _pnlConversionFeeAdjustment = value;
        }

        /// <summary>
        /// The account balance after this close, kept as reported and never recomputed from the
        /// other amounts here.
        /// </summary>
        public decimal ResultingAccountBalance
        {
            get => _resultingAccountBalance;
            init => _resultingAccountBalance = value;
        }

        /// <summary>
        /// Stored and returned unchanged; nothing in this record reads or compares it.
        /// </summary>
        public long BalanceVersion
        {
            get => _balanceVersion;
            init => _balanceVersion = value;
        }

        /// <summary>
        /// Gross profit plus commission, swap and conversion-fee adjustments.
        /// </summary>
        public decimal NetBalanceChange
            => GrossProfit + CommissionAdjustment + SwapAdjustment + PnlConversionFeeAdjustment;

        /// <summary>
        /// Commission and conversion-fee adjustments expressed as a positive cost.
        /// </summary>
        public decimal CommissionCost
            => -CommissionAdjustment - PnlConversionFeeAdjustment;

        /// <summary>
        /// Yields seven values in positional order, with EntryPrice first. The derived
        /// NetBalanceChange and CommissionCost are not included, so callers who deconstruct must
        /// recompute them.
        /// </summary>
        public void Deconstruct(
            out decimal EntryPrice,
            out decimal GrossProfit,
            out decimal CommissionAdjustment,
            out decimal SwapAdjustment,
            out decimal PnlConversionFeeAdjustment,
            out decimal ResultingAccountBalance,
            out long BalanceVersion)
        {
            EntryPrice = this.EntryPrice;
            GrossProfit = this.GrossProfit;
            CommissionAdjustment = this.CommissionAdjustment;
            SwapAdjustment = this.SwapAdjustment;
            PnlConversionFeeAdjustment = this.PnlConversionFeeAdjustment;
            ResultingAccountBalance = this.ResultingAccountBalance;
            BalanceVersion = this.BalanceVersion;
        }
    }

    /// <summary>
    /// One position's quantity with its sign kept, plus its contract multiplier, keyed by
    /// PositionIdentity; as a readonly record struct it compares by value.
    /// </summary>
    public readonly record struct CorporateActionEntitlementPosition(
        string PositionIdentity,
        decimal SignedQuantity,
        decimal ContractMultiplier);

    /// <summary>
    /// Holds one cash adjustment as three separate amounts; nothing here converts one amount into
    /// another.
    /// </summary>
    public readonly record struct CorporateActionCashAdjustment(
        decimal SourceAmount,
        decimal AccountAmount,
        decimal ReportingAmount);

    public readonly partial record struct ExecutionAccountSnapshot(
        string Id,
        string BrokerId,
        string BrokerAccountId,
        string AccountCurrency,
        WELVORO.Core.Models.PositionAccountingMode AccountingMode,
        WELVORO.Core.Models.TotalMarginCalculationMode TotalMarginCalculationMode,
        decimal StartingCash,
        decimal Cash,
        decimal Equity,
        decimal UsedMargin,
        bool StoppedOut);
}
