using WELVORO.Engine.Native;
using WELVORO.Core;

namespace WELVORO.Engine.Execution
{
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        /// <summary>Immutable sizing policy result captured at the orchestration boundary.</summary>
        public sealed partial record FixedMarginSizingDecision;

        /// <summary>Immutable fixed cash-risk sizing decision captured at the orchestration boundary.</summary>
        public sealed record FixedRiskSizingDecision
        {
            public OrderManager.RiskQuoteObservation? OverriddenQuote { get; init; }
            public required long PolicyVersion { get; init; }
            public required DateTime TimestampUtc { get; init; }
            /// <summary>
            /// Accepted, PolicyVersion and TimestampUtc are required, so a rejected decision is
            /// recorded with the same identifying fields as an accepted one.
            /// </summary>
            public required bool Accepted { get; init; }
            public required decimal RequestedRiskAmount { get; init; }
            public required string RiskCurrency { get; init; }
            /// <summary>
            /// Every member from here to Reason except RequestedRiskAmount and RiskCurrency is
            /// nullable and optional in the initializer, so a decision can omit price, stop,
            /// conversion or quantity data, and readers must handle null.
            /// </summary>
            public decimal? EntryPrice { get; init; }
            public decimal? StopPrice { get; init; }
            public decimal? StopDistance { get; init; }
            public decimal? ConversionRate { get; init; }
            public string? ConversionSource { get; init; }
            public decimal? RawQuantity { get; init; }
            public decimal? NormalizedQuantity { get; init; }
            public decimal? EstimatedGrossRisk { get; init; }
            /// <summary>
            /// Reason is required whether or not the decision was accepted.
            /// </summary>
            public required string Reason { get; init; }
        }

        /// <summary>
        /// Complete broker-provided economics for an exact cumulative close observation.
        /// These values are immutable evidence only; the execution context remains the sole mutator of portfolio state.
        /// </summary>
        public sealed partial record AuthoritativeBrokerCloseEconomics(
            decimal EntryPrice,
            decimal GrossProfit,
            decimal CommissionAdjustment,
            decimal SwapAdjustment,
            decimal PnlConversionFeeAdjustment,
            decimal ResultingAccountBalance,
            long BalanceVersion);
    }
}
