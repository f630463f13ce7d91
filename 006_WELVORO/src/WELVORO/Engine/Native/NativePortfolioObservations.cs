/*
 * Defines value types that carry portfolio inputs and results: an equity series with summary
 * metrics, a currency conversion quote, and per-position and per-account observations. The
 * position and account constructors check their arguments first, then store each flag as a 0 or 1
 * int and each decimal as a CompactDecimal. Both constructors check their conversion quote with
 * the same ValidateConversion method. The Layouts builder turns two stored compact values and an
 * equity update back into an accounting observation.
 */
using System;
using System.Runtime.CompilerServices;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Native
{
    /// <summary>
    /// Holds the equity series with its summary metrics; AnnualizedReturnPct is nullable, so
    /// callers must handle the case where no value is given.
    /// </summary>
    public readonly record struct NativePortfolioEquityResult(double[] EquityValues, double FinalEquity, double TotalReturnPct, double? AnnualizedReturnPct, double MaxDrawdownPct, double MaxStepJumpPct);

    public readonly record struct NativePortfolioEquityMetrics(double FinalEquity, double TotalReturnPct, double? AnnualizedReturnPct, double MaxDrawdownPct, double MaxStepJumpPct);

    public readonly record struct NativeCurrencyConversionObservation(decimal Bid, decimal Ask, bool Inverse, bool Identity)
    {
        /// <summary>
        /// Zero bid and ask pass validation here only because Identity is true, and
        /// ValidateConversion skips all price checks when it is.
        /// </summary>
        public static NativeCurrencyConversionObservation IdentityRoute => new(decimal.Zero, decimal.Zero, false, true);
    }

    public readonly struct NativePortfolioPositionObservation
    {
        private readonly int accountIndex;
        private readonly int isLong;
        private readonly int profitIdentity;
        private readonly int profitInverse;
        private readonly Layouts.CompactDecimal entryPrice;
        private readonly Layouts.CompactDecimal currentPrice;
        private readonly Layouts.CompactDecimal quantity;
        private readonly Layouts.CompactDecimal contractSize;
        private readonly Layouts.CompactDecimal profitBid;
        private readonly Layouts.CompactDecimal profitAsk;
        /// <summary>
        /// Checks run before any field is set, so a bad argument throws before the struct holds any
        /// value.
        /// </summary>
        public NativePortfolioPositionObservation(int accountIndex, decimal entryPrice, decimal currentPrice, decimal quantity, decimal contractSize, bool isLong, NativeCurrencyConversionObservation profitConversion)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(accountIndex, FormatTokens.ToStringLabels.co());
            // Zero quantity is accepted, but contractSize must be strictly positive; entryPrice
            // and currentPrice are not range-checked at all.
            ArgumentOutOfRangeException.ThrowIfNegative(quantity, FormatTokens.ToStringLabels.cP());
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(contractSize, FormatTokens.ToStringLabels.cp());
            ValidateConversion(profitConversion);
            this.accountIndex = accountIndex;
            // Every bool is kept as an int, 1 for true and 0 for false, so the struct holds only
            // int and CompactDecimal fields.
            this.isLong = isLong ? 1 : 0;
            profitIdentity = profitConversion.Identity ? 1 : 0;
            profitInverse = profitConversion.Inverse ? 1 : 0;
            this.entryPrice = global::Layouts.CompactDecimal.FromDecimal(entryPrice);
            this.currentPrice = global::Layouts.CompactDecimal.FromDecimal(currentPrice);
            this.quantity = global::Layouts.CompactDecimal.FromDecimal(quantity);
            this.contractSize = global::Layouts.CompactDecimal.FromDecimal(contractSize);
            profitBid = global::Layouts.CompactDecimal.FromDecimal(profitConversion.Bid);
            profitAsk = global::Layouts.CompactDecimal.FromDecimal(profitConversion.Ask);
        }

        /// <summary>
        /// When Identity is false, bid must be above zero and ask must not be below bid: bid 1.10
        /// with ask 1.12 passes, ask 1.10 with bid 1.12 throws, and bid 0 throws. Inverse is never
        /// checked.
        /// </summary>
        internal static void ValidateConversion(NativeCurrencyConversionObservation conversion)
        {
            if (!conversion.Identity)
            {
                if (conversion.Bid <= 0m || conversion.Ask < conversion.Bid)
                {
                    throw new ArgumentException(FormatTokens.ToStringLabels.cQ(), FormatTokens.ToStringLabels.cq());
                }
            }
        }
    }

    public readonly struct NativePortfolioAccountObservation
    {
        private readonly int reportingIdentity;
        private readonly int reportingInverse;
        /// <summary>
        /// Both reserved ints are always written as zero, which gives this struct four int fields
        /// ahead of its decimals, the same count as the position struct.
        /// </summary>
        private readonly int reserved0;
        private readonly int reserved1;
        private readonly Layouts.CompactDecimal cash;
        private readonly Layouts.CompactDecimal lockedMargin;
        private readonly Layouts.CompactDecimal reportingBid;
        private readonly Layouts.CompactDecimal reportingAsk;
        /// <summary>
        /// Cash is not range-checked and may be negative; only lockedMargin must be zero or more.
        /// </summary>
        public NativePortfolioAccountObservation(decimal cash, decimal lockedMargin, NativeCurrencyConversionObservation reportingConversion)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(lockedMargin, FormatTokens.ToStringLabels.cR());
            NativePortfolioPositionObservation.ValidateConversion(reportingConversion);
            reportingIdentity = reportingConversion.Identity ? 1 : 0;
            reportingInverse = reportingConversion.Inverse ? 1 : 0;
            reserved0 = 0;
            reserved1 = 0;
            this.cash = global::Layouts.CompactDecimal.FromDecimal(cash);
            this.lockedMargin = global::Layouts.CompactDecimal.FromDecimal(lockedMargin);
            reportingBid = global::Layouts.CompactDecimal.FromDecimal(reportingConversion.Bid);
            reportingAsk = global::Layouts.CompactDecimal.FromDecimal(reportingConversion.Ask);
        }
    }
}

namespace Layouts
{
    internal readonly struct AccountingObservationBuilder
    {
        private readonly CompactDecimal firstValue;
        private readonly CompactDecimal secondValue;
        private readonly EquityUpdateBuilder equityUpdate;
        /// <summary>
        /// Each call converts both compact values back to decimal and calls equityUpdate.Build
        /// again, so each result is a new observation.
        /// </summary>
        public WELVORO.Engine.Native.NativePortfolioAccountingObservation ToAccountingObservation() => new WELVORO.Engine.Native.NativePortfolioAccountingObservation(firstValue.ToDecimal(), secondValue.ToDecimal(), equityUpdate.Build());
    }
}
