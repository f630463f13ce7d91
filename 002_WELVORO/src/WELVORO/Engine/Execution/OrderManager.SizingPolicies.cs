/*
 * Defines the immutable inputs and output of two sizing policies on the order manager: one sizes
 * by a fixed risk amount in a currency, the other by a fixed margin amount. Each policy carries a
 * version number and a callback for time-dependent market data, so the records hold lookups rather
 * than prices.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>Conversion quote from the quote currency into the account currency used for fixed-risk sizing.</summary>
    public sealed partial record FixedRiskConversionQuote(decimal AccountCurrencyPerQuoteCurrency, DateTime ObservedAtUtc, string Source);

    public sealed record FixedCurrencyRiskPolicy
    {
        public required decimal RiskAmount { get; init; }
        public bool RoundDown { get; init; }
        public decimal? ProtectionPriceStep { get; init; }
        public required string RiskCurrency { get; init; }
        public required string QuoteCurrency { get; init; }
        public required decimal ContractMultiplier { get; init; }
        public required long Version { get; init; }
        /// <summary>
        /// Given a time, returns a quote giving the conversion rate, when it was observed and its
        /// source.
        /// </summary>
        public required Func<DateTime, FixedRiskConversionQuote> ResolveConversionQuote { get; init; }
        public decimal? QuantityStep { get; init; }
    }

    public sealed record FixedMarginPolicy
    {
        public required decimal MarginAmount { get; init; }
        public required string MarginCurrency { get; init; }
        public required long Version { get; init; }
        /// <summary>
        /// The nullable result allows the lookup to yield no margin per quantity for a given
        /// direction and time.
        /// </summary>
        public required Func<OrderDirection, DateTime, decimal?> ResolveMarginPerQuantity { get; init; }
    }

    public sealed partial record FixedMarginSizingDecision
    {
        public required long PolicyVersion { get; init; }
        public required DateTime TimestampUtc { get; init; }
        public required bool Accepted { get; init; }
        public required decimal RequestedMarginAmount { get; init; }
        public required string MarginCurrency { get; init; }
        /// <summary>
        /// These four values are nullable while Reason is required, so a decision can be built
        /// without values that were never produced.
        /// </summary>
        public decimal? MarginPerQuantity { get; init; }
        public decimal? RawQuantity { get; init; }
        public decimal? NormalizedQuantity { get; init; }
        public decimal? EstimatedMargin { get; init; }
        public required string Reason { get; init; }
    }
}
